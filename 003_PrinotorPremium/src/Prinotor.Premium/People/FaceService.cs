using Prinotor.Core.Ai;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;
using Prinotor.Premium.Ai;
using Prinotor.Web.Services;

namespace Prinotor.Premium.People;

/// <summary>
/// Local face recognition: the faces and the people named for them stay on the server.
///
/// Recognition is two networks. YuNet finds the faces; SFace turns each into a vector that is compared
/// against the references of the people you have named. Faces nobody has been named for can be assigned by hand.
/// </summary>
public sealed class FaceService : IPeople, IDisposable
{
    // The two models, downloaded once into the models folder: a 233 KB detector and a 39 MB model that
    // compares faces.
    static readonly (string File, string Url, long Size)[] Downloads =
    {
        ("face_detection_yunet_2023mar.onnx", "https://huggingface.co/opencv/face_detection_yunet/resolve/main/face_detection_yunet_2023mar.onnx", 232_589),
        ("face_recognition_sface_2021dec.onnx", "https://huggingface.co/opencv/face_recognition_sface/resolve/main/face_recognition_sface_2021dec.onnx", 38_696_353),
    };

    // Tables whose contents change which faces match which names. Match rebuilds when any of them move.
    static readonly string[] MatchTables =
        { "media_faces", "media_faces_scanned", "media", "person_refs", "face_rejections", "people", "face_skipped" };

    readonly AppDataPaths _paths;
    readonly CatalogDb _catalog;
    readonly ImageService _images;
    readonly RootRegistry _roots;
    readonly FileLog _log;
    readonly AiService _ai;
    readonly object _gate = new();
    FaceEngine? _engine;
    (long Version, IReadOnlyList<FaceMatch> Value)? _matches;
    (long Version, IReadOnlyDictionary<long, IReadOnlyList<string>> Value)? _names;

    public FaceService(AppDataPaths paths, CatalogDb catalog, ImageService images, RootRegistry roots, FileLog log, AiService ai)
        => (_paths, _catalog, _images, _roots, _log, _ai) = (paths, catalog, images, roots, log, ai);

    public string Folder => Path.Combine(_paths.ModelsFolder, "faces");
    public bool IsInstalled => FaceEngine.IsInstalled(Folder) && AiRuntime.IsReady;
    public bool IsDownloaded => FaceEngine.IsInstalled(Folder);
    public long DownloadSize => Downloads.Sum(d => d.Size);

    // Detecting and comparing happen on an image scaled down to this size.
    const int ScanMaxSide = 1280;

    public async Task DownloadAsync(Action<long, long> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Prinotor/1.0");
        long done = 0;
        foreach (var (name, url, size) in Downloads)
        {
            var target = Path.Combine(Folder, name);
            // A model only appears under its final name after the rename below, so an existing
            // file counts as complete. It is still added to the progress total.
            if (File.Exists(target)) { done += size; continue; }
            // Downloading under a temporary name means an interrupted transfer never leaves a
            // partial model that IsInstalled would accept. A leftover part file is truncated by
            // File.Create.
            var part = target + ".download";
            // As for the smart-search model, PRINOTOR_SETUP_MODELS_URL stands in for huggingface.co (tests serve the files themselves).
            var from = Environment.GetEnvironmentVariable("PRINOTOR_SETUP_MODELS_URL") is { Length: > 0 } mirror ? mirror.TrimEnd('/') + new Uri(url).AbsolutePath : url;
            // Streaming from the headers on copies the 39 MB body in chunks instead of buffering
            // it whole.
            using var response = await http.GetAsync(from, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using (var output = File.Create(part))
            {
                var buffer = new byte[65_536];
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // Progress is reported against the size of both files, including any already
                    // present.
                    progress(done, DownloadSize);
                }
            }
            File.Move(part, target, true);
        }
        _log.Info($"Face models installed in {Folder}");
    }

    FaceEngine Engine()
    {
        // The lock makes concurrent first callers share one engine rather than each loading the
        // models.
        lock (_gate) return _engine ??= new FaceEngine(Folder);
    }

    /// <summary>
    /// Adds uploaded photos of a person as references to recognise them by; the largest face in each photo
    /// is used. Returns what happened per file.
    /// </summary>
    public async Task<IReadOnlyList<UploadResult>> AddReferencesAsync(long personId, IReadOnlyList<(string FileName, byte[] Bytes)> uploads)
    {
        ViewerScope.DenyKids("name people");
        var engine = Engine();
        var results = new List<UploadResult>();
        foreach (var (name, bytes) in uploads)
        {
            var img = await _images.DecodeRgbAsync(() => new MemoryStream(bytes), ScanMaxSide, Path.GetExtension(name));
            if (img is null) { results.Add(new(name, false, "Couldn't read this image.")); continue; }
            // Working-size pixels: 0.8 is the detection score threshold, and references demand 40
            // px where scanning accepts 20.
            var faces = await Task.Run(() => engine.Detect(img.Pixels, img.Width, img.Height, img.Stride, 0.8f));
            if (faces.Count == 0) { results.Add(new(name, false, "No face found. Use a photo where the face is clearly visible.")); continue; }
            // Only the largest face in a reference photo is used; the others are reported but
            // ignored.
            var face = faces.OrderByDescending(f => f.Area).First();
            if (face.W < 40) { results.Add(new(name, false, "The face is too small. Use a closer photo.")); continue; }
            var emb = await Task.Run(() => engine.Embed(img.Pixels, img.Width, img.Height, img.Stride, face));
            var crop = await _images.CropJpegAsync(img, face.X, face.Y, face.W, face.H, 160);
            // A null face id marks an uploaded reference; Confirm passes the face id, which is
            // what pins a face in ComputeMatches.
            _catalog.AddPersonReference(personId, emb, crop, null);
            results.Add(new(name, true, faces.Count == 1 ? "Face added." : $"{faces.Count} faces in this photo; used the largest one."));
        }
        return results;
    }

    /// <summary>Photos on online roots still to be scanned for faces with the current models.</summary>
    public int PendingScanCount()
        => _catalog.GetMediaNeedingFaceScan("yunet23-sface21").Count(f => _roots.IsOnline(f.RootId));

    /// <summary>
    /// Finds faces in every photo not yet scanned with the current models. Each original is decoded at
    /// working size; faces under 20 pixels across are dropped, as they are not recognisable.
    /// </summary>
    public async Task ScanAsync(Action<int, int, string?> progress, CancellationToken ct)
    {
        var engine = Engine();
        var todo = _catalog.GetMediaNeedingFaceScan("yunet23-sface21")
            .Where(f => _roots.IsOnline(f.RootId)).ToList();
        for (var i = 0; i < todo.Count; i++)
        {
            // Cancellation is checked between files; a detection already running is not
            // interrupted.
            ct.ThrowIfCancellationRequested();
            var f = todo[i];
            progress(i, todo.Count, f.FileName);
            var root = _roots.Get(f.RootId);
            // A root that has vanished since listing is skipped without recording a scan, so the
            // file stays pending.
            if (root is null) continue;
            try
            {
                var img = await _images.DecodeRgbAsync(() => PathGuard.OpenRead(root.Path, f.RelativePath), ScanMaxSide, f.Extension);
                var found = new List<(float X, float Y, float W, float H, float Score, float[] Embedding)>();
                // An undecodable image still reaches SaveFaces with an empty list, so it is not
                // retried on every pass.
                if (img is not null)
                    await Task.Run(() =>
                    {
                        foreach (var face in engine.Detect(img.Pixels, img.Width, img.Height, img.Stride, 0.8f))
                        {
                            if (face.W < 20) continue; // unrecognisable either way
                            // Boxes are stored as fractions of the working image, independent of
                            // the decode size. For example, x = 320 in a 1280-wide image is stored
                            // as 0.25. FaceCropAsync multiplies them back by the width it decodes.
                            found.Add((face.X / img.Width, face.Y / img.Height, face.W / img.Width, face.H / img.Height,
                                face.Score, engine.Embed(img.Pixels, img.Width, img.Height, img.Stride, face)));
                        }
                    }, ct);
                // The model tag must match the one GetMediaNeedingFaceScan is queried with, or
                // files are never marked done.
                _catalog.SaveFaces(f.Id, "yunet23-sface21", f.Size, f.ModifiedUtc, found);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Record the attempt anyway, or a corrupt file would be decoded again on every pass.
                _log.Error(ex, $"Face scan of media #{f.Id}");
                // This is nested so that a failed bookkeeping write is logged and the loop carries
                // on with the next file.
                try { _catalog.SaveFaces(f.Id, "yunet23-sface21", f.Size, f.ModifiedUtc, []); } catch (Exception e) { _log.Error(e, "Face scan bookkeeping"); }
            }
        }
        // A final call with a null name reports completion.
        progress(todo.Count, todo.Count, null);
    }

    /// <summary>
    /// Who each detected face is, recomputed only when the reference set or the corpus changes. Confirmed
    /// and rejected decisions are part of the inputs.
    /// </summary>
    public IReadOnlyList<FaceMatch> Matches()
    {
        // The version is read before computing, so tables that change during ComputeMatches leave
        // the cache under the older version and the next call recomputes. The work runs outside
        // the lock, so two callers may both compute; the last to store wins.
        var version = _catalog.TableVersion(MatchTables);
        lock (_gate)
            if (_matches is { } cached && cached.Version == version)
                return cached.Value;
        var value = ComputeMatches();
        lock (_gate)
            _matches = (version, value);
        return value;
    }

    IReadOnlyList<FaceMatch> ComputeMatches()
    {
        IEnumerable<(long PersonId, long FaceId)> Rejections(KeyValuePair<long, HashSet<long>> rejection)
            => rejection.Value.Select(person => (person, rejection.Key));
        (long PersonId, float[] Reference) AsReference(PersonReference r) => (r.PersonId, r.Embedding);

        var references = _catalog.GetPersonReferences();
        // With no references, not even confirmed faces exist, since confirmations are stored as
        // references.
        if (references.Count == 0) return [];

        // Faces already confirmed are pinned to their person and are not candidates for anyone else.
        var confirmed = references.Where(r => r.FaceId is not null).ToDictionary(r => r.FaceId!.Value, r => r.PersonId);
        var rejected = _catalog.GetFaceRejections();
        var skipped = _catalog.GetSkippedFaces();
        var faces = _catalog.GetFaces(true);
        var byId = faces.ToDictionary(f => f.Id, f => f.Embedding);
        // Each rejection becomes a (person, embedding) pair for the index. Rejections of faces no
        // longer returned by GetFaces are dropped.
        var locked = rejected.SelectMany(Rejections)
            .Where(p => byId.ContainsKey(p.FaceId)).Select(p => (p.PersonId, Reference: byId[p.FaceId]));

        var index = new FaceMatcher.Index(references.Select(AsReference), locked);

        // Per photo, the undecided faces are ranked and then assigned together, around the people already
        // pinned in it.
        var matches = new List<FaceMatch>();
        foreach (var face in faces.GroupBy(f => f.MediaId))
        {
            var pinned = new List<long>();
            var inputs = new List<(long FaceId, IReadOnlyList<FaceMatcher.Match> Candidates)>();
            foreach (var f in face)
            {
                if (confirmed.TryGetValue(f.Id, out var person))
                {
                    // Confirmed faces carry Confirmed = true and IsSure = false with similarity 1.
                    // Callers wanting every attributed face must check both flags, as UnknownFaces
                    // does.
                    matches.Add(new(f.Id, f.MediaId, person, 1f, true, false));
                    pinned.Add(person);
                }
                else if (!skipped.Contains(f.Id))
                    inputs.Add((f.Id, index.Rank(f.Embedding, rejected.GetValueOrDefault(f.Id), 0.4f)));
            }

            // pinned lists only the people confirmed in this photo, not elsewhere.
            foreach (var (faceId, match) in FaceMatcher.Assign(inputs, pinned))
                matches.Add(new(faceId, face.Key, match.PersonId, match.Similarity, false, match.Sure));
        }
        return matches;
    }

    /// <summary>The names of the people surely matched in each media file.</summary>
    public IReadOnlyDictionary<long, IReadOnlyList<string>> NamesByMedia()
    {
        var version = _catalog.TableVersion(MatchTables);
        lock (_gate)
            if (_names is { } cached && cached.Version == version)
                return cached.Value;
        var names = _catalog.GetPeople().ToDictionary(p => p.Id, p => p.Name);
        // Matches whose person is no longer in people are dropped. Distinct collapses one person
        // matched to several faces in a photo.
        var value = (IReadOnlyDictionary<long, IReadOnlyList<string>>)Matches()
            .Where(m => m.IsSure && names.ContainsKey(m.PersonId))
            .GroupBy(m => m.MediaId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(m => names[m.PersonId]).Distinct().ToList());
        lock (_gate)
            _names = (version, value);
        return value;
    }

    /// <summary>
    /// The smallest face width, as a fraction of the photo's width, that is still listed as an unknown face.
    /// </summary>
    public const float MinUnknownWidth = 0.018f;

    /// <summary>
    /// Faces nobody has been named for, largest first. Faces already attributed (confirmed or sure), skipped
    /// faces and faces too small to act on are left out.
    /// </summary>
    public IReadOnlyList<MediaFace> UnknownFaces(int max = int.MaxValue)
    {
        // Photos recognised as animals are left out too: the detector finds animal faces that nobody will name.
        var matched = Matches().Where(m => m.IsSure || m.Confirmed).Select(m => m.FaceId).ToHashSet();
        var skipped = _catalog.GetSkippedFaces();
        var animals = _ai.AnimalPhotos();
        // At the 1280-pixel working width, 0.018 is about 23 px, just above the 20 px scan cutoff.
        return _catalog.GetFaces(false).Where(f => !matched.Contains(f.Id) && !skipped.Contains(f.Id) && !animals.Contains(f.MediaId) && f.W >= MinUnknownWidth)
            .OrderByDescending(f => f.W * f.H).Take(max).ToList();
    }

    /// <summary>Faces found in one photo, for drawing boxes over it.</summary>
    /// <returns>Every face found in a photo, paired with who it is believed to be, if anyone.</returns>
    public IReadOnlyList<(MediaFace Face, FaceMatch? Match)> FacesIn(long mediaId)
    {
        var matches = Matches().Where(m => m.MediaId == mediaId).ToDictionary(m => m.FaceId);
        var skipped = _catalog.GetSkippedFaces();
        // Left-to-right order, so boxes and their labels line up across the photo.
        return _catalog.GetFaces(false).Where(f => f.MediaId == mediaId && !skipped.Contains(f.Id))
            .OrderBy(f => f.X)
            .Select(f => (f, matches.GetValueOrDefault(f.Id))).ToList();
    }

    public void Confirm(long faceId, long personId)
    {
        ViewerScope.DenyKids("name people");
        var face = _catalog.GetFace(faceId);
        if (face is not null) _catalog.AddPersonReference(personId, face.Embedding, null, face.Id);
    }

    public void Reject(long faceId, long personId)
    {
        ViewerScope.DenyKids("name people");
        _catalog.RejectFace(faceId, personId);
    }

    /// <summary>Removes detections from every surface; the photos keep everything they already say.</summary>
    public int Skip(IEnumerable<long> faceIds)
    {
        ViewerScope.DenyKids("name people");
        return _catalog.SetFacesSkipped(faceIds, true);
    }

    public int UnskipAll()
    {
        ViewerScope.DenyKids("name people");
        return _catalog.ClearSkippedFaces();
    }

    public int SkippedCount() => _catalog.GetSkippedFaces().Count;

    /// <summary>The face crop for a recorded face, for showing while deciding by hand.</summary>
    public async Task<byte[]?> FaceCropAsync(long faceId)
    {
        var face = _catalog.GetFace(faceId);
        var media = face is null ? null : _catalog.GetMedia(face.MediaId);
        var root = media is null ? null : _roots.Get(media.RootId);
        // A missing face, media row or root, or an offline root, yields null rather than an error.
        if (root is null || !_roots.IsOnline(root.Id)) return null;

        // The key includes the box position as well as the id, so a crop is reused only for the
        // same box.
        var key = (face!.Id, face.MediaId, face.X, face.Y);
        // The lock is released before decoding, so concurrent requests for one face may each
        // decode. TryAdd keeps the first crop and enqueues its key only once, so the queue never
        // holds duplicates.
        lock (_crops) if (_crops.TryGetValue(key, out var hit)) return hit;

        var img = await _images.DecodeRgbAsync(() => PathGuard.OpenRead(root.Path, media!.RelativePath), ScanMaxSide, media!.Extension);
        if (img is null) return null;
        var bytes = await _images.CropJpegAsync(img, face.X * img.Width, face.Y * img.Height, face.W * img.Width, face.H * img.Height, 160);
        if (bytes is null) return null;

        lock (_crops)
        {
            // Eviction follows insertion order, not use. A cache hit does not keep a crop from
            // being dropped once 600 newer ones arrive.
            if (_crops.TryAdd(key, bytes)) _cropOrder.Enqueue(key);
            while (_cropOrder.Count > CropCacheSize) _crops.Remove(_cropOrder.Dequeue());
        }
        return bytes;
    }

    /// <summary>
    /// Counts the full list; the default max takes every face.
    /// </summary>
    int IPeople.UnknownFaceCount() => UnknownFaces().Count;

    IReadOnlyList<(long MediaId, long PersonId)> IPeople.SureMatches()
        => Matches().Where(m => m.IsSure).Select(m => (m.MediaId, m.PersonId)).ToList();

    public void Dispose()
    {
        lock (_gate) _engine?.Dispose();
    }

    // Crops already made, so a page of face tiles does not decode every original again. Oldest out first.
    const int CropCacheSize = 600;
    readonly Dictionary<(long Id, long MediaId, float X, float Y), byte[]> _crops = new();
    readonly Queue<(long Id, long MediaId, float X, float Y)> _cropOrder = new();
}
