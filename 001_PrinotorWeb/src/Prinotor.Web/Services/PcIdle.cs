using System.Runtime.InteropServices;

namespace Prinotor.Web.Services;

/// <summary>
/// Whether someone is using this PC, for the background helper and the diagnostics log: how long since the
/// last key press or mouse move anywhere, whether something runs full screen (a game, a movie, a
/// presentation), and whether a laptop is on battery. Windows tells us; elsewhere it is unknown, which is
/// <see cref="TimeSpan.MaxValue"/> and false.
/// </summary>
public static class PcIdle
{
    /// <summary>How long nobody has typed or moved the mouse on this PC; <see cref="TimeSpan.MaxValue"/> when it can't tell.</summary>
    public static TimeSpan UserIdleFor
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return TimeSpan.MaxValue;
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
            if (!GetLastInputInfo(ref info)) return TimeSpan.MaxValue;
            return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
        }
    }

    /// <summary>A full-screen game, movie or presentation is up; false when it can't tell.</summary>
    public static bool FullScreen
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            // QUNS_BUSY, QUNS_RUNNING_D3D_FULL_SCREEN, QUNS_PRESENTATION_MODE
            return SHQueryUserNotificationState(out int state) == 0 && state is 2 or 3 or 4;
        }
    }

    /// <summary>This PC runs on its battery; false when it can't tell.</summary>
    public static bool OnBattery
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            return GetSystemPowerStatus(out var power) && power.AcLineStatus == 0;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out PowerStatus status);
}
