namespace Prinotor.Premium.Ask;

// The one-time setup for Ask Prinotor: it gets Ollama onto this PC, starts
// it, downloads the model, and says what it is doing while it does it -
// the stage, a fraction for the progress bar and the line under it.
// Each run starts again where the last one stopped.

using Microsoft.Extensions.Logging;

using Prinotor.Web.Setup;

public sealed class AssistantSetup
{
    private AssistantService _assistant;
    private ILogger<AssistantSetup> _log;
    private CancellationTokenSource _cts;

    public AssistantSetup(AssistantService ai, ILogger<AssistantSetup> log)
    {
        _assistant = ai;
        _log = log;
        Current = Stage.Install;
        Text = "";
    }

    // Which stage of the setup we are on. An indeterminate bar says nothing
    // with its fill, so the page names the stage in words instead.
    public enum Stage
    {
        Install = 1, Start = 2, Model = 3
    }

    public bool Running { get; private set; }

    // The stage currently being worked on - the page reads this to tick its
    // checklist off.
    public Stage Current { get; private set; }

    // Determinate, 0 to 1. The Ollama installer lets us count bytes; the model
    // pull reports its own fraction; the start-up wait doesn't know, and the
    // page pulses instead.
    public double? Fraction { get; private set; }

    public string Text { get; private set; }
    public string Error { get; private set; }

    public event Action Changed;

    public void Start()
    {
        // A second Start while a run is going returns here, so only one RunAsync works at a time.
        lock (this)
        {
            if (Running) return;
            Running = true;
            Error = null;
            _cts = new CancellationTokenSource();
        }

        // The token is taken now, so this run stays tied to the source created for it.
        var ct = _cts.Token;
        _ = Task.Run(() => RunAsync(ct));
        Changed?.Invoke();
    }

    /// <summary>
    /// Before any Start this does nothing.
    /// </summary>
    public void Stop() => _cts?.Cancel();

    void Report(Stage stage, double? fraction, string text)
    {
        Current = stage;
        Fraction = fraction;
        Text = text;
        Changed?.Invoke();
    }

    async Task RunAsync(CancellationToken ct)
    {
        try
        {
            var status = await _assistant.StatusAsync(ct);

            // A running Ollama is used as it is, even when no install is found.
            if (!status.OllamaInstalled && !status.OllamaRunning)
            {
                Report(Stage.Install, null, "Getting Ollama, the free app that runs the AI on this PC…");
                if (!OperatingSystem.IsWindows())
                    throw new InvalidOperationException("Prinotor installs Ollama on Windows only. Install it from ollama.com, then press Try again.");
                await Extras.InstallAsync(
                    Extras.Ollama,
                    new Reporter(p => Report(Stage.Install, p.fraction, p.text)),
                    ct);
                // Status is read again, because the installer may already have started Ollama.
                status = await _assistant.StatusAsync(ct);
            }

            if (!status.OllamaRunning)
            {
                Report(Stage.Start, null, "Starting Ollama…");

                // Polls once a second for up to 45 seconds. It asks to start Ollama only once, on
                // the fifth pass after four seconds of waiting, and gives up at once if that
                // launch can't find it.
                for (var i = 0; i < 45 && !status.OllamaRunning; i++)
                {
                    if (i == 4 && !_assistant.StartOllama())
                        throw new InvalidOperationException("Ollama is installed, but Prinotor can't find it to start it.");

                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                    status = await _assistant.StatusAsync(ct);
                }

                if (!status.OllamaRunning)
                    throw new InvalidOperationException("Ollama didn't start. Try starting it from the Start menu, then press Try again.");
            }

            // A cloud model has nothing to download.
            if (!status.ModelReady && !status.Cloud)
            {
                Report(Stage.Model, 0, $"Downloading {AssistantService.DisplayOf(_assistant.Model)} ({AssistantService.SizeOf(_assistant.Model)})…");
                await _assistant.PullModelAsync((p, s) => Report(Stage.Model, p, Describe(s, p)), ct);
            }

            // This is reached on every successful run, even when nothing needed doing, so the page
            // always ends on Model with a full bar.
            Report(Stage.Model, 1, "Ask Prinotor is ready.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancel of this run's own token lands here. A TaskCanceledException from
            // anything else, such as an HTTP timeout, falls to the handler below and shows its
            // message.
            Error = "Stopped. Press Set it up to carry on where it left off.";
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or HttpRequestException or IOException
                or UnauthorizedAccessException or TaskCanceledException or System.ComponentModel.Win32Exception)
        {
            _log.LogWarning(ex, "Ask Prinotor setup stopped at {Stage}", Current);
            Error = ex.Message;
        }
        finally
        {
            // This is cleared whatever the outcome, so Start can run again after an error or a
            // stop.
            Running = false;
            Changed?.Invoke();
        }
    }

    // Ollama's own `status` strings, turned into a sentence a person reads. Only a
    // caption for the progress bar.
    string Describe(string status, double fraction) =>
        status switch
        {
            _ when status.StartsWith("pulling", StringComparison.OrdinalIgnoreCase) && fraction > 0
                => $"Downloading {AssistantService.DisplayOf(_assistant.Model)}… {fraction:P0}",
            "verifying sha256 digest" => "Checking the download…",
            "writing manifest" or "success" => "Finishing…",
            _ => "Downloading the AI model…",
        };

    // Progress<T> would post back to whatever thread built it, while the
    // installer's byte counts come from a background task; this reports
    // straight through on the calling thread.
    private sealed class Reporter : IProgress<(double? fraction, string text)>
    {
        private Action<(double? fraction, string text)> _report;

        public Reporter(Action<(double? fraction, string text)> report) => _report = report;

        public void Report((double? fraction, string text) value) => _report(value);
    }
}
