namespace Prinotor.Premium.Cast;

using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Prinotor.Web.Services;

/// <summary>
/// Finds Google Cast devices and DLNA TVs on the local network with SSDP and mDNS searches,
/// rebuilt here because .NET has no UPnP or mDNS discovery. A search less than 20 seconds old
/// is reused unless a fresh one is asked for, and only one search runs at a time.
/// </summary>
public sealed class CastDiscovery(PrinotorOptions options, FileLog log) : ICastDevicesSeen
{
    /// <summary>The UPnP device type the SSDP search asks for.</summary>
    public const string MediaRenderer = "urn:schemas-upnp-org:device:MediaRenderer:1";

    /// <summary>The mDNS name every Cast device registers.</summary>
    public const string GoogleCast = "_googlecast._tcp.local";

    /// <summary>mDNS services of TVs that aren't Google Cast devices (AirPlay, Samsung). Such a
    /// TV is asked for its description at the <see cref="DescriptionPaths"/>.</summary>
    public static readonly string[] TvServices = ["_airplay._tcp.local", "_samsungmsf._tcp.local"];

    /// <summary>
    /// Where a TV found only by mDNS is asked for its DLNA receiver description, after its address.
    /// </summary>
    public static readonly string[] DescriptionPaths = [":9197/dmr"];

    /// <summary>
    /// The standard SSDP multicast group and port. The HOST header in SsdpSearch must name the same
    /// pair.
    /// </summary>
    private static readonly IPEndPoint SsdpGroup = new(IPAddress.Parse("239.255.255.250"), 1900);
    private static readonly IPEndPoint MdnsGroup = new(IPAddress.Parse("224.0.0.251"), 5353); // The mDNS multicast group and port.
    /// <summary>
    /// One shared client. Its 5-second timeout is the only limit on DescribeAsync apart from the
    /// caller's token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>True for a TV service's own name and for any name that ends in "." and it.</summary>
    internal static bool IsTvServiceName(string name) => TvServices.Any(svc =>
        name.Equals(svc, StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("." + svc, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Allows one search at a time, and guards _last along with it.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>
    /// Null until the first search completes.
    /// </summary>
    private (DateTime At, IReadOnlyList<CastDevice> Devices)? _last;

    /// <summary>Every device the last search found.</summary>
    public IReadOnlyList<CastDevice> Last => _last?.Devices ?? [];

    /// <summary>How long one search listens for replies.</summary>
    public TimeSpan ListenFor { get; set; } = TimeSpan.FromSeconds(3);

    // ---- Scanning ------------------------------------------------------------

    /// <summary>Searches the network and has every device described.</summary>
    public async Task<IReadOnlyList<CastDevice>> FindAsync(bool fresh, CancellationToken ct)
    {
        await _one.WaitAsync(ct);
        try
        {
            // The cache is checked inside the lock. A caller that waited behind a running search
            // gets that search's result instead of starting another, unless it asked for a fresh
            // one.
            if (!fresh && _last is { } fresh2 && DateTime.UtcNow - fresh2.At < TimeSpan.FromSeconds(20))
                return fresh2.Devices;
            var devices = await SearchAsync(ct);
            // Only a completed search is stored. A cancelled or failed one leaves the earlier
            // result in place.
            _last = (DateTime.UtcNow, devices);
            return devices;
        }
        finally { _one.Release(); }
    }

    private async Task<IReadOnlyList<CastDevice>> SearchAsync(CancellationToken ct)
    {
        var ssdp = new Dictionary<Uri, SsdpResponse>();   // The replies, by where their description lives.
        var casts = new Dictionary<string, CastDevice>(StringComparer.OrdinalIgnoreCase);
        var maybeTvs = new HashSet<IPAddress>();                  // Addresses of TVs answering on a known TV service.

        var sockets = new List<Socket>();
        try
        {
            // One socket per LAN address, because a multicast send leaves through a single
            // interface.
            foreach (var address in CastNetwork.LanAddresses())
            {
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    // The configured cast port is tried first. If it is taken, any free port will
                    // do, since replies come back to whatever port sent the search.
                    try { s.Bind(new IPEndPoint(address, options.CastPort)); }
                    catch (SocketException) { s.Bind(new IPEndPoint(address, 0)); }
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                    // A time-to-live of 2 keeps the searches within the local network.
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                    sockets.Add(s);
                }
                catch (SocketException ex)
                {
                    log.Info($"Cast: can't search on {address}: {ex.Message}");
                    s.Dispose();
                }
            }
            if (sockets.Count == 0) return []; // Nowhere to listen, nowhere to search.

            // Linked to the caller's token, so either the listen window running out or the caller
            // cancelling stops both the sends and the receivers.
            using var listen = CancellationTokenSource.CreateLinkedTokenSource(ct);
            listen.CancelAfter(ListenFor);

            // Listening has to start before sending, or the first replies are missed.
            var receivers = sockets.Select(s => ReceiveAsync(s, ssdp, casts, maybeTvs, listen.Token)).ToList();

            var search = Encoding.ASCII.GetBytes(SsdpSearch(MediaRenderer));
            string[] types = [GoogleCast, .. TvServices];
            var query = MdnsQuery(types);
            // Two rounds 700 ms apart. With the default 3-second window, both rounds go out within
            // about 1.4 seconds.
            for (var i = 0; i < 2 && !listen.IsCancellationRequested; i++) // Send twice: UDP likes to lose things.
            {
                foreach (var s in sockets)
                    try
                    {
                        await s.SendToAsync(search, SocketFlags.None, SsdpGroup, listen.Token);
                        await s.SendToAsync(query, SocketFlags.None, MdnsGroup, listen.Token);
                    }
                    catch (SocketException) { } // One interface going away mid-search isn't fatal.
                try { await Task.Delay(700, listen.Token); } catch (OperationCanceledException) { break; }
            }
            // Each receiver ends when the listen token fires, so this waits out the listen window.
            await Task.WhenAll(receivers);
        }
        finally { foreach (var s in sockets) s.Dispose(); }

        // Only the caller's cancellation stops here. The listen window merely running out goes on
        // to describing.
        ct.ThrowIfCancellationRequested();

        // Describe every TV that answered the SSDP search.
        SsdpResponse[] replies;
        lock (ssdp) replies = [.. ssdp.Values]; // TryAdd keyed the first reply per description address, so the dictionary's values are one per TV.
        // All descriptions are fetched in parallel. A TV that fails to describe drops out as null.
        var described = await Task.WhenAll(replies.Select(r => DescribeAsync(r, ct)));
        var tvs = described.OfType<CastDevice>().ToList();

        // A TV that isn't a Google Cast device (AirPlay, Samsung) may have left no SSDP reply at all,
        // yet its address was on a TV service and is asked directly.
        List<IPAddress> suspects;
        lock (maybeTvs)
            suspects = [.. maybeTvs.Where(ip => !tvs.Any(t => t.Host == ip.ToString()))]; // Not one the SSDP search already found.
        tvs.AddRange((await Task.WhenAll(suspects.Select(ip => DescribeByAddressAsync(ip, ct)))).OfType<CastDevice>());

        var found = new List<CastDevice>();
        lock (casts) found.AddRange(casts.Values);
        // Google Cast devices go in first. A TV whose Id is already listed is not added a second
        // time.
        foreach (var tv in tvs)
            if (!found.Any(d => d.Id == tv.Id)) found.Add(tv);
        return [.. found.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>Fetches one TV's description, for a TV that has only been seen by mDNS.</summary>
    /// <remarks>
    /// Tries every path in <see cref="DescriptionPaths"/> on the TV's address and takes the
    /// first that answers with a description.
    /// </remarks>
    private async Task<CastDevice?> DescribeByAddressAsync(IPAddress ip, CancellationToken ct)
    {
        foreach (var path in DescriptionPaths)
        {
            var location = new Uri($"http://{ip}{path}");
            try
            {
                // A shorter limit than the shared client's 5 seconds, for each path.
                using var quick = CancellationTokenSource.CreateLinkedTokenSource(ct);
                quick.CancelAfter(2000); // A TV that isn't there costs little to give up on.
                // A page that doesn't parse as a description moves on to the next path, just like
                // a failed request.
                var found = DlnaDevice.Parse(await Http.GetStringAsync(location, quick.Token), location);
                if (found is null) continue;
                log.Info($"Cast: found {found.FriendlyName} by mDNS (it didn't answer the SSDP search)");
                var model = string.Join(' ', new[] { found.Manufacturer, found.Model }.Where(x => !string.IsNullOrWhiteSpace(x)));
                return new CastDevice(
                    found.Udn,
                    found.FriendlyName,
                    CastKind.Dlna,
                    location.Host, location.Port,
                    model.Length > 0 ? model : null,
                    found);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or IOException) && !ct.IsCancellationRequested)
            {
                // This path isn't where it lives; try the next.
            }
        }
        // Null when no path gave a description.
        return null;
    }

    /// <summary>
    /// The TVs an mDNS reply is about - those the sender advertised a TV service on.
    /// </summary>
    public static IReadOnlyList<IPAddress> ReadTvHosts(ReadOnlySpan<byte> data, IPAddress sender)
    {
        var records = ParseDns(data);
        // A reply that mentions no TV service contributes nothing, even if it carries addresses.
        if (!records.Any(r => IsTvServiceName(r.Name))) return [];
        // Type 33 is SRV: its target is the host name of the TV behind the service.
        var hosts = records.Where(r => r.Type == 33 && IsTvServiceName(r.Name) && r.Target is not null)
            .Select(r => r.Target!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Type 1 is A: only addresses of those host names count.
        var addresses = records.Where(r => r.Type == 1 && r.Address is not null && hosts.Contains(r.Name))
            .Select(r => r.Address!).Distinct().ToList();
        return addresses.Count is > 0 ? addresses : [sender]; // Unless the reply didn't carry the TV's address.
    }

    private async Task ReceiveAsync(Socket socket, Dictionary<Uri, SsdpResponse> ssdp, Dictionary<string, CastDevice> casts, HashSet<IPAddress> maybeTvs, CancellationToken ct)
    {
        // One buffer per socket, reused. data is a view into it, so each reply is fully parsed
        // before the next receive overwrites it.
        var buffer = new byte[9000];
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try { result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }

            var from = ((IPEndPoint)result.RemoteEndPoint).Address;
            var data = buffer.AsSpan(0, result.ReceivedBytes);

            if (data.StartsWith("HTTP/"u8) || data.StartsWith("NOTIFY"u8)) // SSDP is HTTP-shaped; mDNS is its own thing.
            {
                var reply = SsdpResponse.Parse(Encoding.UTF8.GetString(data));
                // Only MediaRenderer replies are kept. TryAdd keeps the first reply for each
                // description address.
                if (reply is not null && (reply.SearchTarget ?? "").Contains("MediaRenderer", StringComparison.OrdinalIgnoreCase))
                    lock (ssdp) ssdp.TryAdd(reply.Location, reply);
            }
            else
            {
                // A later reply for the same Id replaces the earlier one.
                foreach (var cast in ReadGoogleCast(data, from))
                    lock (casts) casts[cast.Id] = cast;
                foreach (var host in ReadTvHosts(data, from))
                    lock (maybeTvs) maybeTvs.Add(host);
            }
        }
    }

    /// <summary>Fetches the description an SSDP reply points at.</summary>
    private async Task<CastDevice?> DescribeAsync(SsdpResponse reply, CancellationToken ct)
    {
        try
        {
            var device = DlnaDevice.Parse(await Http.GetStringAsync(reply.Location, ct), reply.Location);
            if (device is null) return null;
            var model = string.Join(' ', new[] { device.Manufacturer, device.Model }.Where(x => !string.IsNullOrWhiteSpace(x)));
            return new CastDevice(
                device.Udn,
                device.FriendlyName,
                CastKind.Dlna,
                reply.Location.Host, reply.Location.Port,
                model.Length > 0 ? model : null,
                device);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or IOException) && !ct.IsCancellationRequested)
        {
            log.Info($"Cast: no description from {reply.Location.Host}: {ex.Message}");
            return null;
        }
    }

    // ---- The things TVs answer -----------------------------------------------

    /// <summary>An SSDP M-SEARCH, the way cast senders find receivers.</summary>
    public static string SsdpSearch(string target)
        => "M-SEARCH * HTTP/1.1\r\n" +
           "HOST: 239.255.255.250:1900\r\n" +
           "MAN: \"ssdp:discover\"\r\n" +
           "MX: 2\r\n" +
           $"ST: {target}\r\n" +
           "USER-AGENT: Windows/10 UPnP/1.1 Prinotor/1.0\r\n\r\n";


    public static byte[] MdnsQuery(string service) => MdnsQuery([service]);

    /// <summary>
    /// The 12-byte header has id 0 and flags 0, which makes it a plain query. The question count is
    /// big-endian at bytes 4–5, and only the low byte is set, so the list must stay under 256
    /// names.
    /// </summary>
    public static byte[] MdnsQuery(IReadOnlyList<string> services)
    {
        using var ms = new MemoryStream();
        ms.Write(new byte[12] { 0, 0, 0, 0, 0, (byte)services.Count, 0, 0, 0, 0, 0, 0 });
        foreach (var service in services)
        {
            WriteName(ms, service);
            ms.Write([0, 12, 0x80, 0x01]); // PTR IN, with the top bit meaning "unicast replies welcome".
        }
        return ms.ToArray();
    }

    /// <summary>
    /// For example, "_googlecast._tcp.local" becomes 11 "_googlecast" 4 "_tcp" 5 "local" 0. A
    /// trailing dot is trimmed so it adds no empty label.
    /// </summary>
    private static void WriteName(Stream s, string name)
    {
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            s.WriteByte((byte)bytes.Length);
            s.Write(bytes);
        }
        s.WriteByte(0);
    }

    /// <summary>
    /// Which fields get filled depends on Type: Target for PTR and SRV, Port for SRV, Address for
    /// A, Text for TXT.
    /// </summary>
    public sealed record DnsRecord(string Name, int Type, string? Target = null, int Port = 0, IPAddress? Address = null, IReadOnlyList<string>? Text = null);

    /// <summary>
    /// Reads records out of a DNS message - which is what an mDNS reply is.
    /// Handwritten because .NET can't do this for us, and it's forgiving: a
    /// malformed or truncated reply gives the records read so far, never an exception.
    /// </summary>
    public static IReadOnlyList<DnsRecord> ParseDns(ReadOnlySpan<byte> data)
    {
        var records = new List<DnsRecord>();
        try
        {
            if (data.Length < 12) return records;
            ushort flags = BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
            // Only responses (top flag bit set) are read. Queries on the group, this class's own
            // included, are dropped here.
            if ((flags & 0x8000) == 0) return records;
            int questions = BinaryPrimitives.ReadUInt16BigEndian(data[4..]);
            int total = BinaryPrimitives.ReadUInt16BigEndian(data[6..])   // Answers, authority and additional records alike.
                      + BinaryPrimitives.ReadUInt16BigEndian(data[8..])
                      + BinaryPrimitives.ReadUInt16BigEndian(data[10..]);
            int pos = 12;
            // Each question is a name followed by 2 bytes of type and 2 of class.
            for (int i = 0; i < questions; i++)   // Skip the questions.
            { ReadName(data, ref pos); pos += 4; }

            for (int i = 0; i < total && pos < data.Length; i++)
            {
                string name = ReadName(data, ref pos);
                int type = BinaryPrimitives.ReadUInt16BigEndian(data[pos..]);
                // Type, class (2 bytes each) and TTL (4 bytes) come before the 2-byte data length,
                // which is why the length sits at pos + 8 and the data at pos + 10.
                int rdLength = BinaryPrimitives.ReadUInt16BigEndian(data[(pos + 8)..]);
                pos += 10;
                if (pos + rdLength > data.Length) break; // Truncated: nothing after this can be trusted.
                int rd = pos;
                switch (type)
                {
                    case 12 /*PTR*/: { int p = pos; records.Add(new DnsRecord(name, type, Target: ReadName(data, ref p))); break; }
                    // SRV data is priority, weight and port (2 bytes each), so the port is at +4
                    // and the target name at +6.
                    case 33 /*SRV*/: { int p = pos + 6; records.Add(new DnsRecord(name, type, Target: ReadName(data, ref p), Port: BinaryPrimitives.ReadUInt16BigEndian(data[(pos + 4)..]))); break; }
                    case 16 /*TXT*/:
                        var texts = new List<string>();
                        int q = pos;
                        // TXT data is a run of length-prefixed strings. A string running past the
                        // record's end ends the list.
                        while (q < rd + rdLength)
                        {
                            byte l = data[q++];
                            if (q + l > rd + rdLength) break;
                            texts.Add(Encoding.UTF8.GetString(data.Slice(q, l)));
                            q += l;
                        }
                        records.Add(new DnsRecord(name, type, Text: texts));
                        break;
                    // Only 4-byte A data becomes an address. Other record types are skipped.
                    case 1 /*A*/ when rdLength == 4:
                        records.Add(new DnsRecord(name, type, Address: new IPAddress(data.Slice(pos, 4))));
                        break;
                }
                // Always jumps to the end of the record's data, whatever the case above read.
                pos = rd + rdLength;
            }
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or FormatException) { }
        return records;
    }

    /// <summary>Reads a name at <paramref name="pos"/>, following compression. Advances pos past it.</summary>
    private static string ReadName(ReadOnlySpan<byte> data, ref int pos)
    {
        var labels = new List<string>();
        int at = pos;
        bool followed = false;
        // At most 64 labels and pointers per name. A pointer loop therefore ends in
        // FormatException, which ParseDns catches.
        for (int jumps = 0; jumps < 64; jumps++)
        {
            byte len = data[at];
            // pos only moves for the name's first stretch. After a pointer, pos stays just past
            // that 2-byte pointer.
            if (len == 0) { if (!followed) pos = at + 1; return string.Join('.', labels); }
            if ((len & 0xC0) == 0xC0)                      // A pointer: the rest of the name is somewhere else.
            {
                // The low 14 bits are an offset from the message start. For example, C0 0C points
                // at offset 12, the first name after the header.
                int target = ((len & 0x3F) << 8) | data[at + 1];
                if (!followed) pos = at + 2;
                followed = true;
                at = target;
                continue;
            }
            labels.Add(Encoding.UTF8.GetString(data.Slice(at + 1, len)));
            at += 1 + len;
        }
        throw new FormatException("DNS name loops.");
    }

    /// <summary>
    /// The Google Cast devices an mDNS reply is about: the names the Google Cast PTR records
    /// point at, and those of any SRV or TXT record under the Google Cast service.
    /// </summary>
    public static IReadOnlyList<CastDevice> ReadGoogleCast(ReadOnlySpan<byte> data, IPAddress sender)
    {
        var records = ParseDns(data);
        var devices = new List<CastDevice>();
        // Instances come both from PTR targets and from SRV or TXT names under the Google Cast
        // service, so a reply carrying only the latter still counts.
        foreach (var instance in records.Where(r => r.Type == 12 && r.Name.Equals(GoogleCast, StringComparison.OrdinalIgnoreCase) && r.Target is not null)
                                        .Select(r => r.Target!)
                                        .Concat(records.Where(r => r.Type is 16 or 33 && r.Name.EndsWith("._googlecast._tcp.local", StringComparison.OrdinalIgnoreCase))
                                                       .Select(r => r.Name))
                                        .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var srv = records.FirstOrDefault(r => r.Type == 33 && r.Name.Equals(instance, StringComparison.OrdinalIgnoreCase));
            var txt = records.FirstOrDefault(r => r.Type == 16 && r.Name.Equals(instance, StringComparison.OrdinalIgnoreCase))?.Text ?? [];
            string? host = srv?.Target;
            var address = host is null ? null
                : records.FirstOrDefault(r => r.Type == 1 && r.Name.Equals(host, StringComparison.OrdinalIgnoreCase))?.Address;
            // Takes the text after "key=" in the first matching TXT entry. The key is matched
            // without regard to case.
            string? Txt(string key) => txt.FirstOrDefault(t => t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))?[(key.Length + 1)..];
            // For example, "tv1._googlecast._tcp.local" becomes "tv1".
            var id = instance.EndsWith("._googlecast._tcp.local", StringComparison.OrdinalIgnoreCase)
                ? instance[..^(GoogleCast.Length + 1)]
                : instance;
            var name = Txt("fn") is { Length: > 0 } fn ? fn : id;
            var device = Txt("id") is { Length: > 0 } d ? d : id;
            // The address falls back to the sender, and the port to 8009 when no SRV gives one
            // above 0.
            devices.Add(new CastDevice(
                "cast:" + device,
                name,
                CastKind.Chromecast,
                (address ?? sender).ToString(), srv?.Port is {} p and > 0 ? p : 8009,
                Txt("md")));
        }
        return devices;
    }
}
