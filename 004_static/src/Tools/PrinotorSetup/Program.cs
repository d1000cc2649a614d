using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Prinotor.Web.Setup;

/// <summary>
/// Prinotor Setup.exe — the friendly installer: the installer EXE carries the app inside it.
/// <para>The app payload is embedded (payload.zip) and handed to the installer, which then shows the Prinotor-branded setup window.</para>
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Installer.IsSetupProgram = true;
        SetupWindow.LogoStream = () => typeof(Program).Assembly.GetManifestResourceStream("logo.png")!;
        var payload = ZipPayload.Open();                                                     // the app baked into setup itself; else null
        // Stop before any window opens; the installer has nothing to install.
        if (payload is null)
        { MessageBox.Show("This setup file is incomplete (the app isn't inside it). Download Prinotor Setup again.", "Prinotor Setup", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        Installer.Payload = payload;
        SetupWindow.Run(args);                                  // show the Prinotor-branded installer window
    }
}

/// <summary>The app rides <b>inside this EXE</b> as the embedded payload.zip.</summary>
public sealed class ZipPayload : IPayload
{
    private readonly ZipArchive _zip;
    private readonly System.Collections.Generic.Dictionary<string, ZipArchiveEntry> _entries;

    private ZipPayload(ZipArchive zip)
    {
        _zip = zip;
        // Directory entries have an empty Name and are skipped. Keys use the local separator and
        // ignore case, so two entries differing only in case make ToDictionary throw.
        _entries = zip.Entries.Where(e => e.Name.Length > 0).ToDictionary(e => e.FullName.Replace('/', Path.DirectorySeparatorChar), StringComparer.OrdinalIgnoreCase);
    }

    public static ZipPayload? Open()   // the embedded payload.zip, or null when it isn't there
    {
        var stream = typeof(Program).Assembly.GetManifestResourceStream("payload.zip");
        return stream is null ? null : new ZipPayload(new ZipArchive(stream, ZipArchiveMode.Read));
    }

    public System.Collections.Generic.IReadOnlyList<string> Files => _entries.Keys.ToList();
    /// <summary>
    /// All entries share one archive stream, so copies are serialized. An unknown path throws
    /// KeyNotFoundException, and an existing destination is overwritten.
    /// </summary>
    public void CopyTo(string relative, string destination) { lock (_zip) using (var stream = _entries[relative].Open()) using (var output = File.Create(destination)) stream.CopyTo(output); }
    /// <summary>
    /// Drops anything after '+', e.g. "1.4.0+abc" gives "1.4.0"; an empty string when the attribute
    /// is absent.
    /// </summary>
    public string Version => typeof(Program).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "";
}
