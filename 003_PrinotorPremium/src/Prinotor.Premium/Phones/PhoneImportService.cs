using System.Globalization;
using System.Runtime.InteropServices;
using Prinotor.Core.Catalog;
using Prinotor.Core.IO;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;
using Prinotor.Core.Scanning;
using Prinotor.Web.Services;
using Microsoft.Extensions.Hosting;

namespace Prinotor.Premium.Phones;

/// <summary>
/// Watches for a phone that has been plugged in and copies its camera roll
/// into a library. Kept alive for the whole server run, and looks for
/// devices every four seconds; the device query runs on an STA thread.
/// </summary>
public sealed class PhoneImportService(
    CatalogDb catalog,
    RootRegistry roots,
    FileLog log,
    IHostEnvironment env) : BackgroundService
{
    /// <summary>The devices last found. Empty until the first look.</summary>
    private IReadOnlyList<PhoneDevice> _devices = [];

    /// <summary>How devices are found. Replaceable in tests, where there is no
    /// device to plug in.</summary>
    internal Func<IReadOnlyList<PhoneDevice>> FindDevices { get; set; } = PhoneDevices.Connected;

    public event Action? Changed;

    /// <summary>The devices connected at the last look.</summary>
    public IReadOnlyList<PhoneDevice> Devices => _devices;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // In the Testing environment the loop never starts, so Devices stays empty unless
        // RefreshAsync is called directly.
        if (env.IsEnvironment("Testing"))
        {
            return;
        }

        // The do/while makes the first look happen at once rather than four seconds after start.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(4));
        do
        {
            try
            {
                // A failed look is logged and the loop carries on; only cancelling stoppingToken
                // ends it, through WaitForNextTickAsync.
                await RefreshAsync();
            }
            catch (Exception e)
            {
                log.Error(e, "Looking for phones");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    public async Task<IReadOnlyList<PhoneDevice>> RefreshAsync()
    {
        // The call to FindDevices is wrapped, so a replaced FindDevices also runs through OnSta.
        var found = await PhoneDevices.OnSta(() => FindDevices());
        // Ids are compared pairwise in order, so the same devices in another order count as a
        // change: [A, B] then [B, A] raises Changed.
        var changed = found.Count != _devices.Count
            || found.Zip(_devices).Any(p => p.First.Id != p.Second.Id);
        // Replaced even when nothing changed, so Devices always holds the objects from the newest
        // look.
        _devices = found;
        if (changed)
        {
            log.Info(found.Count == 0 ? "Phone disconnected." : $"Phone connected ({found.Count}).");
            // Raised on whichever thread ran RefreshAsync, which is the background loop when the
            // timer drives it.
            Changed?.Invoke();
        }

        return found;
    }

    /// <summary>Libraries a direct import may copy into: the online picture
    /// libraries, and the custom libraries that show photos.</summary>
    public IReadOnlyList<LibraryRoot> Destinations()
    {
        // Ids of custom libraries that show photos; a custom root qualifies only if its LibraryId
        // is in this set.
        var custom = catalog.GetCustomLibraries()
            .Where(l => l.Shows(MediaKind.Photo))
            .Select(l => l.Id)
            .ToHashSet();
        return roots.Roots.Values
            .Where(r => roots.IsOnline(r.Id) && (r.Kind == LibraryKind.PersonalMedia
                || (r.Kind == LibraryKind.Custom && r.LibraryId is { } id && custom.Contains(id))))
            .OrderBy(r => r.Kind != LibraryKind.PersonalMedia)
            .ThenBy(r => r.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>What is on the device and would be copied, minus what was
    /// imported before. The count hidden is what was imported before.</summary>
    public async Task<PhoneScan?> ScanAsync(PhoneDevice device,
        Action<int>? found = null, CancellationToken ct = default)
    {
        var listed = await PhoneDevices.OnSta(
            () => PhoneDevices.ListCameraRoll(device.ParsingName, found, ct));
        // A null listing gives a null scan rather than an empty one.
        if (listed is null)
        {
            return null;
        }

        var wanted = listed.Where(PhoneImport.Wanted).ToList();
        var done = catalog.GetPhoneImported(device.Id);
        // The done set removes items already imported from this device; the hidden count is wanted
        // minus fresh, so 120 wanted with 100 fresh hides 20.
        var fresh = PhoneImport.Plan(wanted, done, null);
        return new PhoneScan(device, wanted.Count, fresh.Select(p => p.Item1).ToList(), wanted.Count - fresh.Count);
    }

    /// <summary>
    /// Copies the given items into a library, onto this machine's disk, and
    /// rescans the library afterwards.
    /// </summary>
    public async Task<PhoneImportReport> ImportAsync(PhoneDevice device, IReadOnlyList<PhoneItem> items,
        LibraryRoot root, string? baseFolder,
        Action<int, int, string, long>? progress = null, CancellationToken ct = default)
    {
        // Checked before anything touches the device or the disk.
        ViewerScope.DenyKids("import from a phone");
        if (!roots.IsOnline(root.Id))
        {
            throw new InvalidOperationException($"\"{root.Label}\" is offline. Connect its drive and try again.");
        }

        // An empty done set means every item given is planned, even ones recorded as imported; an
        // identical file already on disk is skipped below.
        var plan = PhoneImport.Plan(items, new HashSet<string>(), baseFolder);
        var need = plan.Sum(p => p.Item1.Size);
        // The margin is 200 MiB (200 << 20 bytes): 1 GiB of items needs about 1.2 GiB free. When
        // free space cannot be read, the check is skipped.
        if (FreeSpace(root.Path) is { } free && free < need + (200L << 20))
        {
            throw new InvalidOperationException(
                $"Not enough space on {Path.GetPathRoot(root.Path)}: these need {Format.Size(need)}, {Format.Size(free)} is free.");
        }

        var imported = 0;
        var already = 0;
        long bytes = 0;
        var problems = new List<string>();
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cancelled = false;

        for (var i = 0; i < plan.Count; i++)
        {
            // Checked between items; a copy already running stops through the
            // OperationCanceledException catch below.
            if (ct.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            var (item, folder) = plan[i];
            // Reported before the item is copied, with the bytes of the items imported so far.
            progress?.Invoke(i, plan.Count, item.Name, bytes);
            try
            {
                var dir = FileMoverFolder(root, folder);
                var target = Path.Combine(dir, item.Name);
                // A file of the same name and size counts as already there: it is recorded as
                // imported without being copied.
                if (File.Exists(target) && new FileInfo(target).Length == item.Size)
                {
                    already++;
                    catalog.AddPhoneImported(device.Id, item.Key);
                    continue;
                }

                // The file is written under a temporary hidden name and gets
                // its own name in one move, so no half-copied file is left
                // under the real name.
                var part = Path.Combine(dir, "." + item.Name + "." + Guid.NewGuid().ToString("N")[..6] + ".prinotor-import");
                // The finally deletes the temporary file whenever the move did not happen, on
                // success, skip or failure.
                try
                {
                    await PhoneDevices.OnSta(() =>
                    {
                        PhoneDevices.CopyTo(item.Id, part, ct);
                        return 0;
                    });
                    // A device size of 0 accepts any length that arrived.
                    if (new FileInfo(part).Length != item.Size && item.Size > 0)
                    {
                        throw new IOException($"only {Format.Size(new FileInfo(part).Length)} of {Format.Size(item.Size)} arrived");
                    }

                    // The date written inside the file wins when it is
                    // plausible; the phone's date is the fallback.
                    var decided = item.TakenLocal;
                    try
                    {
                        using var stream = File.OpenRead(part);
                        // Dates outside 1990 to 2200 are ignored, and the phone's date stays.
                        if (TakenDate.Read(stream) is { } inside && inside.Year is >= 1990 and <= 2200)
                        {
                            decided = inside;
                        }
                    }
                    catch (IOException)
                    {
                        // The date inside is a refinement; the phone's date
                        // stands.
                    }

                    // When the date inside falls in another year, a year
                    // folder follows the date inside.
                    var year = item.TakenLocal.Year.ToString(CultureInfo.InvariantCulture);
                    // Only a folder whose last part is the phone's year or "Undated" is moved:
                    // "Camera/2023" with a date inside in 2021 becomes "Camera/2021".
                    if (decided.Year != item.TakenLocal.Year)
                    {
                        var leaf = Path.GetFileName(folder);
                        if (leaf == year || leaf == "Undated")
                        {
                            var parent = Path.GetDirectoryName(folder) ?? "";
                            folder = Path.Combine(parent, decided.Year.ToString(CultureInfo.InvariantCulture));
                            dir = FileMoverFolder(root, folder);
                            target = Path.Combine(dir, item.Name);
                        }
                    }

                    // Checked again because the folder may have changed above.
                    if (File.Exists(target) && new FileInfo(target).Length == item.Size)
                    {
                        already++;
                        catalog.AddPhoneImported(device.Id, item.Key);
                        continue;
                    }

                    // A different file under the same name is never clobbered.
                    for (var n = 2; File.Exists(target); n++)
                    {
                        // Suffixes count up from 2 until a free name is found.
                        target = Path.Combine(dir, SafeCopy.WithSuffix(item.Name, n));
                    }

                    // The file's times follow the decided date.
                    if (decided.Year >= 1990)
                    {
                        // Skipped when the decided date is before 1990, so the file keeps the
                        // times the copy gave it.
                        File.SetCreationTime(part, decided);
                        File.SetLastWriteTime(part, decided);
                    }
                    // Move does not overwrite; a file that appears under the target name meanwhile
                    // makes this throw and the item becomes a problem.
                    File.Move(part, target);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(part))
                        {
                            File.Delete(part);
                        }
                    }
                    catch (IOException)
                    {
                        // Not there is the goal.
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Not there is the goal.
                    }
                }

                // Recorded only after the move, so a failed copy is offered again on the next
                // scan.
                catalog.AddPhoneImported(device.Id, item.Key);
                imported++;
                bytes += item.Size;
                // The folder recorded is the one after any change of year.
                folders.Add(folder);
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                break;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or ArgumentException)
            {
                problems.Add(item.Name + ": " + e.Message);
                // Stops early only when 20 items have failed and none has been imported; after one
                // success every item is tried.
                if (problems.Count >= 20 && imported == 0)
                {
                    break;
                }
            }
        }

        // A final report with the index equal to the count marks the end, whether the import
        // finished or stopped.
        progress?.Invoke(plan.Count, plan.Count, "", bytes);

        // The new files are picked up by a folder scan of the library.
        if (imported > 0)
        {
            // Not cancellable, so files copied before a stop are still picked up by the scan.
            new LibraryScanner(catalog).Scan(root, null, CancellationToken.None, roots.ReservedPaths(), ScanMode.Quick);
            roots.Reload();
        }

        log.Info($"Phone import: {imported} imported, {already} already there, {problems.Count} problem(s){(cancelled ? ", stopped" : "")}.");
        return new PhoneImportReport(imported, already, problems, bytes, cancelled, folders.OrderBy(f => f).ToList());
    }

    /// <summary>Forgets what was imported from a device, so its items are
    /// offered again.</summary>
    public int ForgetImported(PhoneDevice device)
        => catalog.ForgetPhoneImported(device.Id);

    /// <summary>
    /// Resolves a folder under the root, refuses reserved paths and creates the folder. It runs
    /// before the on-disk check, so the folder exists even when the item is then skipped.
    /// </summary>
    private string FileMoverFolder(LibraryRoot root, string folder)
    {
        var path = FileMover.ResolveFolder(root.Path, folder);
        if (roots.IsReservedPath(path))
        {
            throw new PathGuardException("That folder is reserved.");
        }

        Directory.CreateDirectory(path);
        return path;
    }

    private static long? FreeSpace(string path)
    {
        try
        {
            // Free space of the drive holding the path; null when it cannot be read.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
