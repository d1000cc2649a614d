using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Prinotor.Premium.People;

/// <summary>
/// One face found in a photo.
/// </summary>
public sealed record DetectedFace(
    /// <summary>Pixels, in the original photo.</summary>
    float X, float Y, float W, float H,
    /// <summary>Combined detector confidence, 0–1.</summary>
    float Score,
    /// <summary>Right eye, left eye, nose, right corner, left corner mouth — pixels, same space.</summary>
    float[] Landmarks)
{
    /// <summary>The box's area, in square pixels.</summary>
    public float Area => W * H;
}

/// <summary>
/// YuNet finds the faces; SFace turns each aligned face into the same 128 floats every
/// time (PEOPLE.md §9.7). Both run on CPU — a photo costs milliseconds, and nothing
/// leaves the machine.
/// </summary>
public sealed class FaceEngine : IDisposable
{
    // Fixed names, not paths: the installer fetches exactly these files (AiSetup.Files).
    public const string DetectorFile = "face_detection_yunet_2023mar.onnx";
    public const string RecognizerFile = "face_recognition_sface_2021dec.onnx";

    /// <summary>
    /// An upgrade of either model wipes every face — a second model's coordinates compared
    /// against the reference set's are rubbish, silently. People are names, never model
    /// output, so nothing a person created is lost (PEOPLE.md §10.4-C, §15.1).
    /// </summary>
    public const string ModelId = "yunet23-sface21";

    /// <summary>
    /// The detector's input, squared off: the image is scaled to fit and the rest is left
    /// black. The scale factor is divided back out of the boxes, so coordinates land in the
    /// original photo's pixels — which is what the crops and the model are fed.
    /// </summary>
    public const int DetectSize = 640;

    /// <summary>SFace's input. Its five landmark slots <see cref="Align"/> reads are the detector's.</summary>
    public const int AlignSize = 112;

    /// <summary>
    /// Matches the reference distribution, not a probability: two photos of the same person
    /// land around 0.5 under SFace and under 0.1 between people.
    /// </summary>
    public const float SamePersonThreshold = 0.4f;

    /// <summary>How close the best match must be before a face is named without asking.</summary>
    public const float AutoNameThreshold = 0.55f;

    // --- engine -----------------------------------------------------------

    private readonly InferenceSession _detector, _recognizer;
    private readonly object _gate = new();

        public FaceEngine(string folder)
    {
        Prinotor.Core.Ai.AiRuntime.EnsureReady();
        // Half the cores, at least one: 8 cores give 4 threads, and 1 core gives 1 rather than 0.
        var options = new SessionOptions { IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2), LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR };
        _detector = new InferenceSession(Path.Combine(folder, DetectorFile), options);
        _recognizer = new InferenceSession(Path.Combine(folder, RecognizerFile), options);
    }

    /// <summary>
    /// Both files must be present; either one missing means not installed.
    /// </summary>
    public static bool IsInstalled(string folder) =>
        File.Exists(Path.Combine(folder, DetectorFile)) && File.Exists(Path.Combine(folder, RecognizerFile));

    /// <summary>
    /// Faces in a photo, best first (the photo's primary face — the one People keep and
    /// use for year grouping — is <c>[0]</c>, PEOPLE.md §15).
    /// </summary>
    /// <param name="rgb">RGB rows, <paramref name="stride"/> bytes apart.</param>
    public IReadOnlyList<DetectedFace> Detect(byte[] rgb, int width, int height, int stride, float minScore = 0.8f)
    {
        // The model's 640x640 input, as BGR planes: the photo scaled to fit (nearest
        // neighbour), the rest of the square left black.
        var scale = DetectSize / (float)Math.Max(width, height);
        // Example: a 4000×3000 photo has scale 0.16, so it fills 640×480 and the bottom 160 rows
        // stay black.
        var input = new float[3 * DetectSize * DetectSize];
        int plane = DetectSize * DetectSize;
        // The Min keeps rounding from reaching past the 640 edge.
        int sw = Math.Min(DetectSize, (int)Math.Round(width * scale));
        int sh = Math.Min(DetectSize, (int)Math.Round(height * scale));
        for (int y = 0; y < sh; y++)
        {
            // Maps back to the nearest source row, clamped to the last one.
            int srcY = Math.Min(height - 1, (int)(y / scale));
            for (int x = 0; x < sw; x++)
            {
                int srcX = Math.Min(width - 1, (int)(x / scale));
                // Rows are stride bytes apart, and each pixel is three packed bytes.
                int src = srcY * stride + srcX * 3;
                int dst = y * DetectSize + x;
                // BGR planes: the source's third byte goes into plane 0.
                input[dst] = rgb[src + 2];
                input[plane + dst] = rgb[src + 1];
                input[2 * plane + dst] = rgb[src];
            }
        }
        Dictionary<string, float[]> outputs;
        // One gate covers both sessions, so detection and embedding never run at the same time.
        lock (_gate)
            using (var r = _detector.Run(new List<NamedOnnxValue>
            { NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(input, new[] { 1, 3, DetectSize, DetectSize })) }))
                outputs = r.ToDictionary(v => v.Name, v => v.AsTensor<float>().ToArray());

        var faces = new List<DetectedFace>();
        // One detection per cell at each stride; the class and objectness scores are folded
        // into one via their geometric mean.
        foreach (int stride2 in new[] { 8, 16, 32 })
        {
            // Output names are fixed by the model; a model without them throws
            // KeyNotFoundException here.
            float[] cls = outputs[$"cls_{stride2}"], obj = outputs[$"obj_{stride2}"];
            float[] box = outputs[$"bbox_{stride2}"], kps = outputs[$"kps_{stride2}"];
            // Cells per row: 80 at stride 8, 40 at 16, 20 at 32.
            int columns = DetectSize / stride2;
            for (int i = 0; i < cls.Length; i++)
            {
                // Clamping keeps the product in 0–1 before the root. Example: cls 0.9 and obj 0.81
                // give √0.729 ≈ 0.854.
                float score = MathF.Sqrt(Math.Clamp(cls[i], 0, 1) * Math.Clamp(obj[i], 0, 1));
                if (score < minScore)
                    continue;
                // Cell indices run row by row.
                int row = i / columns, col = i % columns;
                // Centre offsets are in cell units; width and height are log-encoded, hence Exp.
                float cx = (col + box[i * 4]) * stride2, cy = (row + box[i * 4 + 1]) * stride2;
                float w = MathF.Exp(box[i * 4 + 2]) * stride2, h = MathF.Exp(box[i * 4 + 3]) * stride2;
                var landmarks = new float[10];
                for (int k = 0; k < 5; k++)
                {
                    // Dividing by scale puts the landmarks back in original-photo pixels, the same
                    // space as the box.
                    landmarks[2 * k] = (kps[i * 10 + 2 * k] + col) * stride2 / scale;
                    landmarks[2 * k + 1] = (kps[i * 10 + 2 * k + 1] + row) * stride2 / scale;
                }
                // The detector gives the centre; the record stores the top-left corner.
                faces.Add(new DetectedFace((cx - w / 2) / scale, (cy - h / 2) / scale,
                                           w / scale, h / scale, score, landmarks));
            }
        }

        // Overlapping boxes are merged here, so what Detect returns is already in best-first
        // order.
        return Nms(faces, 0.3f);
    }

    private static List<DetectedFace> Nms(List<DetectedFace> faces, float iouThreshold)
    {
        var kept = new List<DetectedFace>();
        // Greedy: highest score first, and any face overlapping a kept one by 0.3 or more is
        // dropped. This is what puts the primary face at [0].
        foreach (var f in faces.OrderByDescending(f => f.Score))
            if (kept.All(k => Iou(k, f) < iouThreshold))
                kept.Add(f);
        return kept;
    }

    private static float Iou(DetectedFace a, DetectedFace b)
    {
        float x = Math.Max(a.X, b.X), y = Math.Max(a.Y, b.Y);
        float right = Math.Min(a.X + a.W, b.X + b.W), bottom = Math.Min(a.Y + a.H, b.Y + b.H);
        float inter = Math.Max(0, right - x) * Math.Max(0, bottom - y);
        // The epsilon keeps two zero-area boxes from dividing by zero.
        return inter / (a.Area + b.Area - inter + 1e-6f);
    }

    /// <summary>
    /// The 128-float embedding for one face, unit length. Never mix model versions —
    /// cosine between two makes arbitrary sense, no exception.
    /// </summary>
    public float[] Embed(byte[] rgb, int width, int height, int stride, DetectedFace face)
    {
        // Align returns interleaved RGB; the loop splits it into planes in R, G, B order, unlike
        // the detector's BGR.
        var aligned = Align(rgb, width, height, stride, face.Landmarks);
        int plane = AlignSize * AlignSize;
        var input = new float[3 * plane];
        for (int p = 0; p < plane; p++)
        {
            input[p] = aligned[p * 3];
            input[plane + p] = aligned[p * 3 + 1];
            input[2 * plane + p] = aligned[p * 3 + 2];
        }
        lock (_gate)
            using (var r = _recognizer.Run(new List<NamedOnnxValue>
            { NamedOnnxValue.CreateFromTensor("data", new DenseTensor<float>(input, new[] { 1, 3, AlignSize, AlignSize })) }))
                return Ai.ClipModel.Normalize(r.First().AsTensor<float>().ToArray());
    }

    /// <summary>
    /// Five landmarks onto SFace's template: the similarity transform that carries the eyes,
    /// nose and mouth corners onto where SFace trained them, in a 112×112 square of RGB.
    /// </summary>
    public static byte[] Align(byte[] rgb, int width, int height, int stride, float[] lm)
    {
        // A similarity transform — rotation, uniform scale, translation — onto the face's
        // template: scale and angle fitted over all five points by least squares, the two
        // centroids pin the position. That is all a face needs; any shear over-fits to noise.
        float sx = 0, sy = 0, tx = 0, ty = 0;
        for (int k = 0; k < 5; k++)
        {
            sx += lm[2 * k]; sy += lm[2 * k + 1];
            tx += Template[2 * k]; ty += Template[2 * k + 1];
        }
        sx /= 5; sy /= 5; tx /= 5; ty /= 5;
        // Least squares: a sums dot products and b sums cross products of the centred points, and
        // n sums squared source distances. a/n and b/n are then scale·cosθ and scale·sinθ.
        double a = 0, b = 0, n = 0;
        for (int k = 0; k < 5; k++)
        {
            double dx = lm[2 * k] - sx, dy = lm[2 * k + 1] - sy, tdx = Template[2 * k] - tx, tdy = Template[2 * k + 1] - ty;
            a += dx * tdx + dy * tdy;
            b += dx * tdy - dy * tdx;
            n += dx * dx + dy * dy;
        }
        // n is 0 only when all five landmarks coincide; the identity is used then.
        double cos = n > 0 ? a / n : 1, sin = n > 0 ? b / n : 0;
        // The translation carries the landmark centroid onto the template centroid.
        double offX = tx - (cos * sx - sin * sy), offY = ty - (sin * sx + cos * sy);
        // The square of the scale. The inverse of the matrix [[cos, −sin], [sin, cos]] is its
        // transpose divided by this.
        double scale2 = cos * cos + sin * sin;

        // Each output pixel is pulled from its source by the inverse transform, bilinear —
        // nearest-neighbour would hand the model a shimmering face, bilinear a clean one.
        var output = new byte[AlignSize * AlignSize * 3];
        for (int y = 0; y < AlignSize; y++)
            for (int x = 0; x < AlignSize; x++)
            {
                // Inverse mapping: each output pixel is traced back to its source position.
                double px = x - offX, py = y - offY;
                double fx = (cos * px + sin * py) / scale2, fy = (-sin * px + cos * py) / scale2;
                // Floor, not a cast, so negative coordinates round down and stay out of the image.
                int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
                double tx2 = fx - x0, ty2 = fy - y0;
                for (int c = 0; c < 3; c++)
                {
                    // Neighbours outside the photo read as black.
                    double At(int xx, int yy) =>
                        xx < 0 || yy < 0 || xx >= width || yy >= height ? 0 : rgb[yy * stride + xx * 3 + c];
                    double value = At(x0, y0) * (1 - tx2) * (1 - ty2) + At(x0 + 1, y0) * tx2 * (1 - ty2)
                                 + At(x0, y0 + 1) * (1 - tx2) * ty2 + At(x0 + 1, y0 + 1) * tx2 * ty2;
                    output[(y * AlignSize + x) * 3 + c] = (byte)Math.Clamp(Math.Round(value), 0, 255);
                }
            }
        return output;
    }

    /// <summary>
    /// Both sessions are owned here and released together.
    /// </summary>
    public void Dispose()
    {
        _detector.Dispose();
        _recognizer.Dispose();
    }

    // SFace's template: where its trained alignment puts the eyes, nose and mouth in
    // a 112×112 crop (right eye, left eye, nose, right corner, left corner).
    private static readonly float[] Template = { 38.2946f, 51.6963f, 73.5318f, 51.5014f, 56.0252f, 71.7366f, 41.5493f, 92.3655f, 70.7299f, 92.2041f };
}
