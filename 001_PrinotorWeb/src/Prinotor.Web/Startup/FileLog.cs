using System.Text;

namespace Prinotor.Web.Services;

/// <summary>
/// The app's own log: one file a day, <c>app-yyyyMMdd.log</c> in the log folder, which Diagnostics reads.
/// The private vaults' paths never reach it.
/// </summary>
public sealed class FileLog
{
    private readonly string _folder;
    private readonly object _gate = new();

    public FileLog(string folder)
    {
        _folder = folder;
        try { Directory.CreateDirectory(folder); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The private vault's path, read when a line is written, so it is never logged.</summary>
    public Func<string?>? PrivateLocation { get; set; }

    /// <summary>All the private vaults' paths, likewise.</summary>
    public Func<IEnumerable<string>?>? PrivateLocations { get; set; }

    public void Info(string message) => Write("INFO", message);

    /// <summary>Extra detail for the diagnostics bundle.</summary>
    public void Diag(string message) => Write("DIAG", message);

    public void Error(Exception error, string what) => Write("ERROR", $"{what}: {error}");

    /// <summary>An error reported by a server Prinotor talked to.</summary>
    public void ServerError(string area, string message) => Write("SERVER", $"{area}: {message}");

    private void Write(string level, string message)
    {
        string line = $"{DateTime.Now:HH:mm:ss.fff} {level} {Scrub(message)}{Environment.NewLine}";
        lock (_gate)
        {
            try { File.AppendAllText(Path.Combine(_folder, $"app-{DateTime.Now:yyyyMMdd}.log"), line, Encoding.UTF8); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private string Scrub(string message)
    {
        var hidden = new List<string>();
        try
        {
            if (PrivateLocation?.Invoke() is { Length: > 0 } one) hidden.Add(one);
            if (PrivateLocations?.Invoke() is { } many) hidden.AddRange(many.Where(p => !string.IsNullOrEmpty(p)));
        }
        catch (Exception) { /* a policy that can't be read hides nothing more */ }
        foreach (var path in hidden.Distinct().OrderByDescending(p => p.Length))
            message = message.Replace(path, "[private]", StringComparison.OrdinalIgnoreCase);
        return message;
    }
}

/// <summary>Sends ASP.NET's warnings and errors to the <see cref="FileLog"/>.</summary>
public sealed class FileLoggerProvider(FileLog log) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new Logger(log, categoryName);

    public void Dispose() { }

    private sealed class Logger(FileLog log, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            if (exception is not null) log.Error(exception, $"{category}: {formatter(state, exception)}");
            else log.Info($"{logLevel} {category}: {formatter(state, null)}");
        }
    }
}
