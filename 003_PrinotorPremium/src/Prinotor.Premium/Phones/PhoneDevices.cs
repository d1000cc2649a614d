using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Prinotor.Premium.Phones;

/// <summary>Talks to phones through the Shell — no Apple or Android SDK, no driver, no account.
/// The Shell's IShellItem is the interface a portable device's contents are browsed through,
/// so listing and copying are both things Explorer can already do to the same phone.</summary>
internal static class PhoneDevices
{
    /// <summary>Apple's USB vendor id, as it appears in a device's parsing name.</summary>
    private const string AppleVendor = "vid_05ac";

    /// <summary>Any USB device, as it appears in a device's parsing name.</summary>
    private const string UsbDevice = "?\\usb#vid_";

    /// <summary>Every phone under "This PC", each with its shell parsing name — an absolute id good
    /// for <see cref="ListCameraRoll"/> and <see cref="CopyTo"/> both. Call it on an STA thread: the
    /// Shell hands out single-threaded COM interfaces. A failing bind means "no phones".</summary>
    public static IReadOnlyList<PhoneDevice> Connected()
    {
        if (!OperatingSystem.IsWindows()) return []; // no Shell: only the test phone folder is a phone here
        var found = new List<PhoneDevice>();
        IShellItem? pc = null;
        try
        {
            var pcClass = FolderIdComputer;
            var iid = typeof(IShellItem).GUID;
            // A nonzero HRESULT or a null item returns an empty list, the same as having no
            // phones.
            if (SHGetKnownFolderItem(ref pcClass, 0, IntPtr.Zero, ref iid, out pc) != 0 || pc == null)
                return found;
            foreach (var item in Children(pc))
                try
                {
                    var parsing = DisplayName(item, SigdnDesktopAbsoluteParsing);
                    if (parsing == null || !IsPhone(parsing)) continue;
                    var apple = parsing.Contains(AppleVendor, StringComparison.OrdinalIgnoreCase);
                    var name = DisplayName(item, SigdnNormalDisplay) ?? (apple ? "iPhone" : "Phone");
                    found.Add(new PhoneDevice(name, parsing, StableId(parsing, apple), apple));
                }
                finally { Marshal.ReleaseComObject(item); }
        }
        catch (Exception e) when (e is COMException or InvalidCastException or
            UnauthorizedAccessException) { }
        finally { if (pc != null) Marshal.ReleaseComObject(pc); }
        return found;
    }

    /// <summary>
    /// Any USB device under This PC passes this test, not only the Apple ones.
    /// </summary>
    internal static bool IsPhone(string parsingName) =>
        parsingName.Contains(AppleVendor, StringComparison.OrdinalIgnoreCase) ||
        parsingName.Contains(UsbDevice, StringComparison.OrdinalIgnoreCase);

    /// <summary>Subfolders of a WhatsApp media roll that are not walked.</summary>
    private static readonly string[] NotReceived = ["Sent", "Private", "Links"];

    /// <summary>Everything in the phone's camera rolls — DCIM, Pictures and, where present,
    /// WhatsApp's images and videos. Null when the phone shows none of them.</summary>
    public static List<PhoneItem>? ListCameraRoll(string parsingName, Action<int>? found, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return ListFolder(parsingName);
        IShellItem? device = null;
        List<(IShellItem Storage, string Folder, string[] Skip)> rolls;
        try
        {
            var iid = typeof(IShellItem).GUID;
            // PreserveSig is false, so a failing parsing name throws here and the catch below
            // turns it into null.
            SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out device);
            rolls = FindRolls(device);
            if (rolls.Count == 0) return null;
            var items = new List<PhoneItem>();
            try
            {
                foreach (var (storage, folder, skip) in rolls)
                    Walk(storage, folder, skip, items, found, ct, 0);
            }
            finally
            {
                // FindRolls can return the device item itself as a roll when it is a DCIM folder.
                // It is skipped here so the outer finally releases it exactly once.
                foreach (var roll in rolls)
                    if (!ReferenceEquals(roll.Storage, device))
                        Marshal.ReleaseComObject(roll.Storage);
            }
            return items;
        }
        catch (Exception e) when (e is COMException or FileNotFoundException or ArgumentException
                                        or UnauthorizedAccessException) { return null; }
        finally { if (device != null) Marshal.ReleaseComObject(device); }
    }

    /// <summary>The camera rolls this phone exposes, each with the folder name it is listed under
    /// and the subfolders to skip — looked for on the item itself first, then on each of its
    /// storages.</summary>
    private static List<(IShellItem Storage, string Folder, string[] Skip)> FindRolls(IShellItem top)
    {
        var rolls = new List<(IShellItem, string, string[])>();
        if (string.Equals(Name(top), "DCIM", StringComparison.OrdinalIgnoreCase))
        {
            // The item handed in is a DCIM folder itself, so it is the only roll. The empty folder
            // name lists its files at the root path.
            rolls.Add((top, "", []));                     // the storage IS the DCIM
            return rolls;
        }
        AddRolls(top, rolls);
        // Storages are searched only when the item itself holds no roll, so one already standing
        // on a storage is not searched a second time.
        if (rolls.Count > 0) return rolls;
        foreach (var child in Children(top))
        {
            if (IsFolder(child)) AddRolls(child, rolls);
            Marshal.ReleaseComObject(child);
        }
        return rolls;
    }

    private static void AddRolls(IShellItem storage, List<(IShellItem Storage, string Folder, string[] Skip)> rolls)
    {
        if (Child(storage, "DCIM") is { } dcim) rolls.Add((dcim, "DCIM", []));
        if (Child(storage, "Pictures") is { } pictures) rolls.Add((pictures, "Pictures", []));
        foreach (var path in new[] { new[] { "Android", "media", "com.whatsapp", "WhatsApp", "Media" }, new[] { "WhatsApp", "Media" } })
            if (Descend(storage, path) is { } app)
            {
                foreach (var sub in new[] { "WhatsApp Images", "WhatsApp Video" })
                    if (Child(app, sub) is { } media)
                        rolls.Add((media, sub, NotReceived));
                Marshal.ReleaseComObject(app);
                // Only the first WhatsApp layout found is used. The Android/media path is tried
                // before the top-level one, so a phone with both lists only the Android one.
                return;
            }
    }

    /// <summary>The one of a folder's children Windows names <paramref name="name"/>; every child it
    /// refused is released before returning. The caller owns (and releases) the result.</summary>
    private static IShellItem? Child(IShellItem folder, string name)
    {
        IShellItem? wanted = null;
        foreach (var child in Children(folder))
        {
            // Only the first matching folder is kept. A later child with the same name is released
            // like any other.
            if (wanted == null && IsFolder(child) &&
                string.Equals(Name(child), name, StringComparison.OrdinalIgnoreCase)) wanted = child;
            else Marshal.ReleaseComObject(child);
        }
        return wanted;
    }

    /// <summary>The folder at a relative display-name path below a storage, or null the moment one
    /// is missing. Caller owns (and releases) the result.</summary>
    private static IShellItem? Descend(IShellItem folder, string[] path)
    {
        IShellItem at = folder;
        foreach (var name in path)
        {
            var next = Child(at, name);
            // Each step's folder is released once the next one is found, because Child has already
            // released every sibling it refused. The caller's starting folder is never released
            // here, so whoever passed it in still owns it.
            if (!ReferenceEquals(at, folder)) Marshal.ReleaseComObject(at);
            if (next == null) return null;
            at = next;
        }
        return at;
    }

    private static void Walk(IShellItem folder, string path, string[] skip, List<PhoneItem> items,
        Action<int>? found, CancellationToken ct, int depth)
    {
        foreach (var child in Children(folder))
            try
            {
                // Cancellation is checked once per child. OperationCanceledException is not in
                // ListCameraRoll's filter, so it reaches the caller, and the finally still
                // releases the child.
                ct.ThrowIfCancellationRequested();
                var name = Name(child);
                if (name == null || name.StartsWith('.')) continue;
                if (IsFolder(child))
                {
                    // Subfolders are walked three levels deep at most, and never the skipped ones.
                    if (depth < 3 && !skip.Contains(name, StringComparer.OrdinalIgnoreCase))
                        Walk(child, path.Length == 0 ? name : path + "\\" + name, skip, items, found, ct, depth + 1);
                    continue;
                }
                var parsing = DisplayName(child, SigdnDesktopAbsoluteParsing);
                if (parsing == null) continue;
                var (size, modified) = SizeAndDate(child);
                items.Add(new PhoneItem(parsing, path, name, size,
                    PhoneImport.NameDate(name) ?? modified));
                // Progress is reported every 50 items (50, 100, …), so a final count that is not a
                // multiple of 50 is not reported here.
                if (items.Count % 50 == 0) found?.Invoke(items.Count);
            }
            finally { Marshal.ReleaseComObject(child); }
    }

    /// <summary>A folder's children, through the IEnumShellItems its BHID_EnumItems handler gives;
    /// none when the folder cannot be enumerated.</summary>
    private static IEnumerable<IShellItem> Children(IShellItem folder)
    {
        var iid = BhidEnumItems;
        var guid = typeof(IEnumShellItems).GUID;
        IEnumShellItems? e = null;
        try
        {
            folder.BindToHandler(IntPtr.Zero, ref iid, ref guid, out var p);
            e = (IEnumShellItems)Marshal.GetObjectForIUnknown(p);
            // GetObjectForIUnknown takes its own reference, so the raw pointer from BindToHandler
            // is released here to keep the count balanced.
            Marshal.Release(p);
        }
        catch (COMException) { }
        // A folder the Shell cannot enumerate yields an empty sequence rather than an exception.
        if (e is null) yield break;

        try
        {
            var one = new IShellItem[1];
            // Next returns 0 only when it filled the one slot, so any other code ends the list.
            // Each yielded item is the caller's to release, and every caller releases it.
            while (e.Next(1, one, out var got) == 0 && got == 1)
                yield return one[0];
        }
        finally { Marshal.ReleaseComObject(e); }
    }

    private static bool IsFolder(IShellItem item)
    {
        try
        {
            item.GetAttributes(SfgaoFolder | SfgaoStream, out var attrs);
            // An item reporting both folder and stream is treated as a file and is never walked.
            return (attrs & SfgaoFolder) != 0 && (attrs & SfgaoStream) == 0;
        }
        catch (COMException) { return false; }
    }

    /// <summary>A phone file's name: PKEY_FileName where the item has it, else its parent-relative
    /// editing name, else its normal display name.</summary>
    private static string? Name(IShellItem item)
    {
        if (item is IShellItem2 s2)
            try
            {
                var key = PkeyFileName;
                s2.GetString(ref key, out var p);
                var s = Marshal.PtrToStringUni(p);
                Marshal.FreeCoTaskMem(p);
                if (!string.IsNullOrEmpty(s)) return s;
            }
            catch (COMException) { }
        return DisplayName(item, SigdnParentRelativeEditing) ?? DisplayName(item, SigdnNormalDisplay);
    }

    private static (long Size, DateTime Taken) SizeAndDate(IShellItem item)
    {
        long size = 0;
        var when = DateTime.MinValue;
        if (item is not IShellItem2 s2) return (size, when);

        // If the size cannot be read it stays 0, and Wanted then drops the item.
        try { var key = PkeySize; s2.GetUInt64(ref key, out var s); size = (long)s; }
        catch (COMException) { }
        foreach (var key in new[] { PkeyDateCreated, PkeyDateModified })
            try
            {
                var k = key;
                s2.GetFileTime(ref k, out var ft);
                // The low half is cast to uint so its top bit stays inside the low 32 bits. A low
                // word of -1 would otherwise set all 64 bits.
                var ticks = ((long)ft.dwHighDateTime << 32) | (uint)ft.dwLowDateTime;
                // A zero FILETIME means the property carries no date.
                if (ticks <= 0) continue;
                var local = DateTime.FromFileTimeUtc(ticks).ToLocalTime();
                // The earliest of created and modified from 1990 on wins. Dates before 1990 are
                // ignored, and if none remain the item keeps MinValue.
                if (local.Year >= 1990 && (when == DateTime.MinValue || local < when)) when = local;
            }
            catch (Exception e) when (e is COMException or ArgumentOutOfRangeException) { }
        return (size, when);
    }

    private static string? DisplayName(IShellItem item, uint sigdn)
    {
        try { item.GetDisplayName(sigdn, out var p); var s = Marshal.PtrToStringUni(p); Marshal.FreeCoTaskMem(p); return s; }
        catch (COMException) { return null; }
    }

    /// <summary>
    /// Hashing the lower-cased parsing name gives the same id whatever its casing. The first 8
    /// bytes become 16 lower-case hex digits, e.g. "phone-" plus 16 hex characters.
    /// </summary>
    private static string StableId(string parsingName, bool apple) =>
        (apple ? "iphone-" : "phone-") +
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(parsingName.ToLowerInvariant()))[..8]).ToLowerInvariant();

    /// <summary>Copies one phone item to a new local file, reading it through its BHID_Stream
    /// handler. A file the device will not give fails here and is the caller's to report.</summary>
    public static void CopyTo(string itemId, string destination, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) { File.Copy(itemId, destination); return; }
        IShellItem? item = null;
        IStream? stream = null;
        // Holds the 4-byte count of bytes that IStream.Read writes back on each call.
        var readPtr = Marshal.AllocCoTaskMem(4);
        try
        {
            var iid = typeof(IShellItem).GUID;
            SHCreateItemFromParsingName(itemId, IntPtr.Zero, ref iid, out item);
            var bhid = BhidStream;
            var niid = IidIStream;
            item.BindToHandler(IntPtr.Zero, ref bhid, ref niid, out var p);
            stream = (IStream)Marshal.GetObjectForIUnknown(p);
            Marshal.Release(p);
            var buffer = new byte[1 << 20];
            // CreateNew throws if the destination already exists, so an existing file is never
            // overwritten.
            using var file = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16);
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                stream.Read(buffer, buffer.Length, readPtr);
                var got = Marshal.ReadInt32(readPtr);
                // A read that returns zero bytes marks the end of the stream.
                if (got <= 0) break;
                file.Write(buffer, 0, got);
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(readPtr);
            if (stream != null) Marshal.ReleaseComObject(stream);
            if (item != null) Marshal.ReleaseComObject(item);
        }
    }

    /// <summary>Run <paramref name="work"/> on a fresh STA thread and complete with its result or its
    /// exception — the Shell's COM objects are single-threaded.</summary>
    public static Task<T> OnSta<T>(Func<T> work)
    {
        // Continuations run asynchronously so awaiting code does not resume on this short-lived
        // STA thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception e) { tcs.SetException(e); }
        }) { IsBackground = true, Name = "Prinotor phone" };
        // Setting STA off Windows throws PlatformNotSupportedException, so elsewhere the thread
        // keeps its default apartment state.
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    /// <summary>Off Windows the phone is a plain folder (the test phone, <c>Prinotor:TestPhoneFolder</c>):
    /// its files, each with its path as the id and its folder as the roll it is listed under.</summary>
    private static List<PhoneItem>? ListFolder(string folder) =>
        !Directory.Exists(folder) ? null : new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories)
            .Select(f => new PhoneItem(f.FullName, Path.GetRelativePath(folder, f.DirectoryName!), f.Name, f.Length, f.LastWriteTime))
            .ToList();

    // ---- Shell P/Invoke ----

    private static readonly Guid FolderIdComputer = new("0AC0837C-BBF8-452A-850D-79D08E667CA7");
    private static readonly Guid BhidEnumItems = new("94f60519-2850-4924-aa5a-d15e84868039");
    private static readonly Guid BhidStream = new("1CEBB3AB-7C10-499a-A417-92CA16C4CB83");
    private static readonly Guid IidIStream = new("0000000C-0000-0000-C000-000000000046");
    private static readonly PropertyKey PkeySize = new(new Guid("B725F130-47EF-101A-A5F1-02608C9EEBAC"), 12);
    private static readonly PropertyKey PkeyDateModified = new(new Guid("B725F130-47EF-101A-A5F1-02608C9EEBAC"), 14);
    private static readonly PropertyKey PkeyDateCreated = new(new Guid("B725F130-47EF-101A-A5F1-02608C9EEBAC"), 15);
    private static readonly PropertyKey PkeyFileName = new(new Guid("41CF5AE0-F75A-4806-BD87-59C7D9248EB9"), 100);

    [DllImport("shell32.dll", PreserveSig = false, CharSet = CharSet.Unicode)]
    private static extern void SHCreateItemFromParsingName(string pszPath, IntPtr pbc,
        ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

    [DllImport("shell32.dll", PreserveSig = true, CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderItem(ref Guid rfid, uint flags, IntPtr hToken,
        ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

    private const uint SigdnNormalDisplay = 0x0;
    private const uint SigdnParentRelativeEditing = 0x80031001;
    private const uint SigdnDesktopAbsoluteParsing = 0x80028000;
    private const uint SfgaoFolder = 0x20000000, SfgaoStream = 0x00400000;

    /// <summary>
    /// Pack 4 keeps the layout at a 16-byte GUID followed by a 4-byte id, which is the 20-byte
    /// PROPERTYKEY the Shell expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private readonly struct PropertyKey(Guid fmtid, uint pid) { public readonly Guid FormatId = fmtid; public readonly uint PropertyId = pid; }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(uint sigdnName, out IntPtr ppszName);
        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        void Compare(IShellItem psi, uint hint, out int piOrder);
    }

    /// <summary>The item's property values. The IShellItem members must be redeclared here or every
    /// call lands on the wrong vtable slot.</summary>
    [ComImport, Guid("7e9fb0d3-919f-4307-ab2e-9b1860310c93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem2 : IShellItem
    {
        new void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        new void GetParent(out IShellItem ppsi);
        new void GetDisplayName(uint sigdnName, out IntPtr ppszName);
        new void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        new void Compare(IShellItem psi, uint hint, out int piOrder);
        void GetPropertyStore(int flags, ref Guid riid, out IntPtr ppv);
        void GetPropertyStoreWithCreateObject(int flags, IntPtr punkCreateObject, ref Guid riid, out IntPtr ppv);
        void GetPropertyStoreForKeys(IntPtr rgKeys, uint cKeys, int flags, ref Guid riid, out IntPtr ppv);
        void GetPropertyDescriptionList(ref PropertyKey keyType, ref Guid riid, out IntPtr ppv);
        void Update(IntPtr pbc);
        void GetProperty(ref PropertyKey key, IntPtr ppropvar);
        void GetCLSID(ref PropertyKey key, out Guid pclsid);
        void GetFileTime(ref PropertyKey key, out System.Runtime.InteropServices.ComTypes.FILETIME pft);
        void GetInt32(ref PropertyKey key, out int pi);
        void GetString(ref PropertyKey key, out IntPtr ppsz);
        void GetUInt32(ref PropertyKey key, out uint pui);
        void GetUInt64(ref PropertyKey key, out ulong pull);
        void GetBool(ref PropertyKey key, out int pf);
    }

    [ComImport, Guid("70629033-e363-4a28-a567-0db78006e6d7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumShellItems
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as a value, so Children can tell 0 apart from the
        /// end-of-list code.
        /// </summary>
        [PreserveSig]
        int Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IShellItem[] rgelt, out uint pceltFetched);
        [PreserveSig]
        int Skip(uint celt);
        [PreserveSig]
        int Reset();
        [PreserveSig]
        int Clone(out IEnumShellItems ppenum);
    }
}
