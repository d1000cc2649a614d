/*
 * Controls a networked TV renderer by posting SOAP actions to its AVTransport service and, when
 * the device lists one, its RenderingControl service. Every public action goes through AvAsync or
 * RcAsync into SoapAsync. SoapAsync builds the envelope and gives each request eight seconds. It
 * turns network errors, timeouts and error replies into CastException. LoadAsync sets the URI,
 * starts playback and can wait for playing before it seeks. The volume is read from the device
 * once, on the first status poll, and after that it is kept from what SetVolumeAsync last sent.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Cast;

/// <summary>
/// Plays on a UPnP/DLNA renderer (every recent Samsung, LG, Sony, Philips and Roku TV)
/// over SOAP. Unencrypted LAN HTTP only.
/// </summary>
public sealed class DlnaRenderer : ICastPlayer
{
    private readonly DlnaDevice _device;
    private readonly HttpClient _http;
    /// <summary>
    /// Fraction from 0 to 1. It stays null until the device reports it or a SetVolumeAsync call
    /// succeeds.
    /// </summary>
    private double? _volume;
    /// <summary>
    /// Set before the read is tried, so a failing GetVolume is not retried on every status poll.
    /// </summary>
    private bool _volumeRead;

    public DlnaRenderer(DlnaDevice device, HttpClient http)
    {
        _device = device;
        _http = http;
    }

    /// <summary>
    /// RcAsync uses the RenderingControl fields with the null-forgiving operator, so callers check
    /// this first.
    /// </summary>
    public bool CanSetVolume => _device.RenderingControlUrl is not null;

    public async Task LoadAsync(CastMedia media, CancellationToken ct)
    {
        var args = new[]
        {
            ("InstanceID", "0"),
            ("CurrentURI", media.Url),
            ("CurrentURIMetaData", DlnaXml.DidlLite(media)),
        };

        // For example, a photo gets attempts 1 to 3 handled by the first catch, with waits of 400,
        // 800 and 1200 ms. Attempt 4 falls to the second catch, which sends Stop and then one last
        // SetAVTransportURI. Other media have one try, so their first failure goes straight to
        // that second catch.
        var tries = media.Kind == Prinotor.Core.Model.MediaKind.Photo ? 4 : 1;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await AvAsync("SetAVTransportURI", args, ct);
                break;
            }
            // A previous session may still be holding the transport; stop it and
            // say it once more rather than failing outright.
            catch (CastException ex) when (attempt < tries)
            {
                await Task.Delay(400 * attempt, ct);
            }
            catch (CastException)
            {
                // A failing Stop is ignored. Only the final SetAVTransportURI decides whether the
                // load throws.
                try { await AvAsync("Stop", new[] { ("InstanceID", "0") }, ct); }
                catch (CastException) { }
                await AvAsync("SetAVTransportURI", args, ct);
                break;
            }
        }
        await AvAsync("Play", new[] { ("InstanceID", "0"), ("Speed", "1") }, ct);

        // Seeking right away usually beats the TV's own buffering and acts as a
        // no-op; it has to happen once we know it is actually playing.
        if (media.StartSeconds >= 1 && !media.Converted)
        {
            // Polls up to 20 times at 500 ms, about ten seconds. The seek is sent even if Playing
            // is never seen, and a refused seek leaves playback where it is.
            for (var i = 0; i < 20; i++)
            {
                if ((await GetStatusAsync(ct)).State == CastPlayState.Playing) break;
                await Task.Delay(500, ct);
            }
            try { await SeekAsync(media.StartSeconds, ct); }
            catch (CastException) { }
        }
    }

    public Task PlayAsync(CancellationToken ct) => AvAsync("Play", new[] { ("InstanceID", "0"), ("Speed", "1") }, ct);
    public Task PauseAsync(CancellationToken ct) => AvAsync("Pause", new[] { ("InstanceID", "0") }, ct);
    public Task StopAsync(CancellationToken ct) => AvAsync("Stop", new[] { ("InstanceID", "0") }, ct);
    public Task SeekAsync(double seconds, CancellationToken ct) => AvAsync("Seek",
        new[] { ("InstanceID", "0"), ("Unit", "REL_TIME"), ("Target", DlnaXml.Time(seconds)) }, ct);

    public async Task<CastStatus> GetStatusAsync(CancellationToken ct)
    {
        var transport = await AvAsync("GetTransportInfo", new[] { ("InstanceID", "0") }, ct);
        // Any state not listed here is reported as Stopped, including a missing value.
        var state = Out(transport, "CurrentTransportState") switch
        {
            "PLAYING" => CastPlayState.Playing,
            "PAUSED_PLAYBACK" or "PAUSED_RECORDING" => CastPlayState.Paused,
            "TRANSITIONING" => CastPlayState.Buffering,
            _ => CastPlayState.Stopped,
        };
        // An error status overrides the transport state in the returned status.
        var failed = Out(transport, "CurrentTransportStatus") == "ERROR_OCCURRED";

        var pos = await AvAsync("GetPositionInfo", new[] { ("InstanceID", "0") }, ct);
        var rel = DlnaXml.ParseTime(Out(pos, "RelTime")) ?? 0;
        // A zero, missing or unparsable duration is reported as unknown (null).
        var duration = DlnaXml.ParseTime(Out(pos, "TrackDuration")) is { } d and > 0 ? d : (double?)null;

        if (CanSetVolume && !_volumeRead)
        {
            _volumeRead = true;
            try
            {
                var values = await RcAsync("GetVolume", new[] { ("InstanceID", "0"), ("Channel", "Master") }, ct);
                // The device reports 0 to 100. For example, 35 becomes 0.35, and values outside
                // that range are clamped.
                if (int.TryParse(Out(values, "CurrentVolume"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                    _volume = Math.Clamp(v / 100.0, 0, 1);
            }
            catch (CastException) { }
        }

        return new CastStatus(failed ? CastPlayState.Error : state, rel, duration, _volume,
            failed ? "The TV couldn't play this file." : null);
    }

    public async Task SetVolumeAsync(double level, CancellationToken ct)
    {
        if (!CanSetVolume) return;
        level = Math.Clamp(level, 0, 1);
        // For example, 0.347 becomes 34.7, which rounds to "35". _volume changes only after the
        // device accepts the call.
        var percent = ((int)Math.Round(level * 100)).ToString(CultureInfo.InvariantCulture);
        await RcAsync("SetVolume", new[] { ("InstanceID", "0"), ("Channel", "Master"), ("DesiredVolume", percent) }, ct);
        _volume = level;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private Task<XElement> AvAsync(string action, (string, string)[] args, CancellationToken ct)
        => SoapAsync(_device.AvTransportUrl, _device.AvTransportType, action, args, ct);

    private Task<XElement> RcAsync(string action, (string, string)[] args, CancellationToken ct)
        => SoapAsync(_device.RenderingControlUrl!, _device.RenderingControlType!, action, args, ct);

    /// <returns>The element carrying the response, for reading values from it.</returns>
    private async Task<XElement> SoapAsync(Uri url, string serviceType, string action, (string, string)[] args, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(DlnaXml.SoapEnvelope(action, serviceType, args), Encoding.UTF8),
        };
        req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=\"utf-8\"");
        req.Headers.TryAddWithoutValidation("SOAPAction", $"\"{serviceType}#{action}\"");
        req.Headers.ConnectionClose = true;

        string body;
        HttpResponseMessage resp;
        // A timeout from the linked token becomes CastException, but cancellation by the caller
        // still escapes as OperationCanceledException.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            resp = await _http.SendAsync(req, cts.Token);
            body = await resp.Content.ReadAsStringAsync(cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            throw new CastException($"The TV didn't answer ({action}).", ex);
        }
        // The response is disposed only after the body has been read inside the timed block.
        using var response = resp;

        // Responses are unnamespaced or within a vendor namespace, depending on
        // the manufacturer; match the local names instead of full paths.
        XElement? doc = null;
        // A body that isn't XML leaves doc null, and that is treated as a refusal just like a
        // non-success status.
        try { doc = XDocument.Parse(body).Root; } catch (System.Xml.XmlException) { }
        if (!resp.IsSuccessStatusCode || doc is null)
        {
            // UPnP reports failure as a 500 with a small SOAP fault body.
            var code = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorCode")?.Value;
            var msg = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorDescription")?.Value;
            throw new CastException(
                $"The TV said no to {action}{(code is null ? "" : $" (error {code}{(msg is { Length: > 0 } ? $": {msg}" : "")})")}.");
        }
        // Falls back to the root when no element is named after the action, so Out still searches
        // the whole reply.
        return doc.Descendants().FirstOrDefault(e => e.Name.LocalName == action + "Response") ?? doc;
    }

    /// <summary>
    /// Matches by local name and returns trimmed text, or null when the element is absent.
    /// </summary>
    private static string? Out(XElement response, string name)
        => response.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
}
