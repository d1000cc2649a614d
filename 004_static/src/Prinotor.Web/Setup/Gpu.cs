using System;
using System.Collections.Generic;
using System.Linq;

namespace Prinotor.Web.Setup;

public sealed record Gpu(string Name, long MemoryBytes)
{
    public bool IsNvidia => Name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
    public bool IsDedicated => IsNvidia
        || Name.IndexOf("Radeon RX", StringComparison.OrdinalIgnoreCase) >= 0
        || Name.IndexOf("Radeon Pro", StringComparison.OrdinalIgnoreCase) >= 0
        || Name.IndexOf("Arc(TM) A", StringComparison.OrdinalIgnoreCase) >= 0
        || Name.IndexOf("Arc A", StringComparison.OrdinalIgnoreCase) >= 0;
    public double MemoryGb => MemoryBytes / (1024.0 * 1024 * 1024);
    /// <summary>
    /// GB is shown only from 1 GiB up, e.g. 8589934592 bytes gives "Name (8 GB)".
    /// </summary>
    public string Label => MemoryBytes >= 1024L * 1024 * 1024
        ? $"{Name} ({MemoryGb:0} GB)"
        : Name;
}

/// <summary>What this PC can do for local AI chat & images — every GPU it has, plus memory,
/// processor cores and free space. The dedicated card is what AI work runs on.</summary>
public sealed record PcInfo(IReadOnlyList<Gpu> Gpus, double MemoryGb, int Cores,
    double FreeDiskGb, bool CanApproveAdmin)
{
    /// <summary>The card AI work would run on: a dedicated GPU if there's one, then the most memory.</summary>
    public Gpu? BestGpu => Gpus.OrderByDescending(g => g.IsDedicated).ThenByDescending(g => g.MemoryBytes).FirstOrDefault();

    public bool HasAiGpu => Gpus.Any(g => g.IsDedicated && g.MemoryBytes >= 4L * 1024 * 1024 * 1024);

    public string GpuText => BestGpu is { } gpu ? gpu.Label : "no graphics card found";

    public string Summary =>
        $"{MemoryGb:0} GB memory · {Cores} processor cores · {GpuText} · {FreeDiskGb:N0} GB free";

    public static PcInfo Detect()
    {
        var info = new PcInfo(Hardware.Gpus(), Hardware.MemoryGb(), Environment.ProcessorCount,
            Hardware.FreeDiskGb(), Hardware.CanApproveAdmin());

        // BRAMEDOR_PC overrides what was found, e.g. "ram=4;gpu=Intel UHD Graphics;…"
        var spoof = Environment.GetEnvironmentVariable("BRAMEDOR_PC");
        if (!string.IsNullOrEmpty(spoof))
            foreach (var part in spoof.Split(';'))
            {
                // The split happens only at the first '=', so a value may itself contain '='.
                // Parts without one are skipped.
                var kv = part.Split(new[] { '=' }, 2);
                if (kv.Length != 2) continue;
                // Only the key is trimmed. "gpu= X" keeps the leading space in the name.
                switch (kv[0].Trim())
                {
                    // An unparsable number fails the guard, so the detected value stays.
                    case "ram" when double.TryParse(kv[1], out var ram):
                        info = info with { MemoryGb = ram };
                        break;
                    case "gpu":
                        // An empty value leaves no GPUs at all. Any other name becomes one card
                        // with 8 GB (8L << 30 bytes), which passes HasAiGpu only if the name
                        // matches IsDedicated.
                        info = info with { Gpus = kv[1].Length == 0 ? [] : [new Gpu(kv[1], 8L << 30)] };
                        break;
                    case "admin":
                        // Only exactly "1" grants admin. Any other value turns it off.
                        info = info with { CanApproveAdmin = kv[1] == "1" };
                        break;
                    case "disk" when double.TryParse(kv[1], out var disk):
                        info = info with { FreeDiskGb = disk };
                        break;
                }
            }
        return info;
    }
}
