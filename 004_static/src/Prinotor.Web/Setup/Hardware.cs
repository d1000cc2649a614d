using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Prinotor.Web.Setup;

/// <summary>What the AI machines need: a graphics card (for speed), memory, free disk space, and
/// whether this account is an administrator at all (machine-wide installs need that, and the
/// skip-admin-approval setting is read per account).</summary>
internal static partial class Hardware
{
    /// <summary>
    /// The layout must match the MEMORYSTATUSEX layout kernel32 fills: two 32-bit fields, then
    /// seven 64-bit ones, in this order. Reordering or resizing a field breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length,
        out int returned);

    // The display-adapter class: every card, dedicated *and* integrated Intel/AMD (so a PC that
    // also has a real graphics card doesn't fall back to the Intel Iris Xe it has too). Each card
    // has its memory as qwMemorySize — 64-bit, so >4 GB right — set by its vendor driver.
    const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public static IReadOnlyList<Gpu> Gpus()
    {
        var gpus = new List<Gpu>();
        if (!OperatingSystem.IsWindows()) return gpus;   // the registry is Windows'
        try
        {
            using var adapters = Registry.LocalMachine.OpenSubKey(DisplayClass);
            if (adapters is not null)
            {
                foreach (var sub in adapters.GetSubKeyNames())
                {
                    // Only four-digit subkey names such as 0000 or 0001 are read as adapters. Any
                    // other subkey name is skipped.
                    if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
                    try
                    {
                        using var adapter = adapters.OpenSubKey(sub);
                        if (adapter?.GetValue("DriverDesc") is not string name || name.Length == 0)
                            continue;
                        // Skip the fake adapters: they're not real graphics cards.
                        if (name.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Remote", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Hyper-V", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;
                        // The 64-bit size comes first. The 32-bit MemorySize is the fallback and
                        // is read unsigned, so a DWORD 0x80000000 gives 2,147,483,648 rather than
                        // a negative number. With neither value present, memory is 0, meaning not
                        // known.
                        var mem = adapter.GetValue("HardwareInformation.qwMemorySize") switch
                        {
                            long qword => qword,
                            byte[] bytes when bytes.Length >= 8 => BitConverter.ToInt64(bytes, 0),
                            _ => adapter.GetValue("HardwareInformation.MemorySize") switch
                            {
                                int dword => (uint)dword,
                                byte[] bytes when bytes.Length >= 4 => BitConverter.ToUInt32(bytes, 0),
                                _ => 0L,
                            },
                        };
                        // A name is listed once even when several adapter subkeys carry it; the
                        // first one's memory is kept.
                        if (!gpus.Any(g => g.Name == name)) gpus.Add(new Gpu(name, mem));
                    }
                    catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

        // NVIDIA's CUDA piece in the system folder means a card is (or was) there even if the
        // adapter class above didn't list it.
        if (gpus.Count == 0 && File.Exists(Path.Combine(Environment.SystemDirectory, "nvcuda.dll")))
            gpus.Add(new Gpu("NVIDIA graphics", 0));
        // An empty list means no card was found, not that the lookup failed.
        return gpus;
    }

    public static double MemoryGb()
    {
        if (!OperatingSystem.IsWindows()) return 0;   // kernel32 is Windows'; 0 reads as "not known"
        // Length must hold the struct's size before the call; GlobalMemoryStatusEx expects it, and
        // if the call fails 0 is returned.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
        // Rounded to whole GB, e.g. 17,079,869,440 bytes / 1,073,741,824 = 15.9, which gives 16.
        return GlobalMemoryStatusEx(ref status) ? Math.Round(status.TotalPhys / (1024.0 * 1024 * 1024)) : 0;
    }

    public static double FreeDiskGb()
    {
        try
        {
            // The free space is measured on the drive that holds the data folder, not the install
            // folder. The result is not rounded, and 0 also stands for not known.
            var root = Path.GetPathRoot(Installer.DataFolder);
            return root is null ? 0 : new DriveInfo(root).AvailableFreeSpace / (1024.0 * 1024 * 1024);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return 0; }
    }
}
