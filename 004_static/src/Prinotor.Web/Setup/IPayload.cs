using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Prinotor.Web.Setup;

/// <summary>The app's files the installer copies into the install folder, and their version.</summary>
public interface IPayload
{
    /// <summary>Every file, as a path relative to the app's folder.</summary>
    IReadOnlyList<string> Files { get; }

    /// <summary>Writes one file (relative, as in <see cref="Files"/>) to <paramref name="destination"/>.</summary>
    void CopyTo(string relative, string destination);

    /// <summary>The version these files are, e.g. "1.4.0"; empty when it can't be read.</summary>
    string Version { get; }
}

/// <summary>A payload that is a <b>folder</b>: the app's files are copied from it.</summary>
public sealed class FolderPayload(string folder) : IPayload
{
    private System.Collections.Generic.IReadOnlyList<string>? _files;
    /// <summary>
    /// The list is built once and cached. Each path keeps only what follows the folder and its
    /// separator; TrimEnd makes "C:\app" and "C:\app\" both turn "C:\app\sub\a.dll" into
    /// "sub\a.dll".
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Files => _files ??= Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.TrimEnd('\\', '/').Length + 1)).ToList();
    /// <summary>
    /// overwrite: true lets an update replace the older copy's files.
    /// </summary>
    public void CopyTo(string relative, string destination) => File.Copy(Path.Combine(folder, relative), destination, overwrite: true);
    public string Version => Installer.VersionOf(Path.Combine(folder, "Prinotor.exe")) ?? "";
}
