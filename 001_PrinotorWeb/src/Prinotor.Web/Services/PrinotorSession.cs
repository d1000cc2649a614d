namespace Prinotor.Web.Services;

/// <summary>The conversation with Prinotor that the panel and the Ask Prinotor page show: its turns, whether
/// an answer is on its way, and which kept chat it is. One per circuit; it starts on the chat that was open
/// last (see <see cref="ChatHistory.Current"/>), so closing the panel or reloading loses nothing.</summary>
public sealed class PrinotorSession
{
    private readonly IAskPrinotor _ai;
    private readonly ChatHistory _history;
    private List<ChatTurn> _turns = [];
    private CancellationTokenSource? _stop;

    public PrinotorSession(IAskPrinotor ai, ChatHistory history)
    {
        _ai = ai;
        _history = history;
        if (history.Current is { } id) Open(id);
    }

    public event Action? Changed;

    public IReadOnlyList<ChatTurn> Turns => _turns;

    /// <summary>An answer is on its way.</summary>
    public bool Busy { get; private set; }

    /// <summary>The kept chat shown; null until the first question of a new chat.</summary>
    public long? ChatId { get; private set; }

    /// <summary>Asks a question on the page the context describes, and keeps the chat. Returns true when the
    /// answer failed (say, the model stopped), so a chat that needs a model checks on it again.</summary>
    public async Task<bool> AskAsync(string question, AskContext context)
    {
        if (string.IsNullOrWhiteSpace(question) || Busy) return false;
        // Kept apart, so a new chat started meanwhile doesn't get this answer.
        var turns = _turns;
        var id = ChatId;
        turns.Add(new ChatTurn("user", question.Trim()));
        var asked = turns.ToList();
        turns.Add(new ChatTurn("assistant", ""));   // drawn as "thinking" until the answer comes
        Busy = true;
        _stop = new CancellationTokenSource();
        Changed?.Invoke();

        var failed = false;
        try
        {
            turns[^1] = await _ai.AnswerAsync(asked, context, _stop.Token);
        }
        catch (OperationCanceledException)
        {
            turns.RemoveAt(turns.Count - 1);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            turns[^1] = new ChatTurn("assistant", ex.Message) { Failed = true };
            failed = true;
        }
        finally
        {
            Busy = false;
            _stop.Dispose();
            _stop = null;
        }
        id = _history.Save(id, turns);
        if (ReferenceEquals(turns, _turns)) _history.Current = ChatId = id;
        Changed?.Invoke();
        return failed;
    }

    /// <summary>Stops the answer on its way.</summary>
    public void Stop() => _stop?.Cancel();

    /// <summary>Starts a new chat; the last one stays kept.</summary>
    public void NewChat()
    {
        Stop();
        _turns = [];
        ChatId = null;
        _history.Current = null;
        Changed?.Invoke();
    }

    /// <summary>Shows a kept chat.</summary>
    public void Open(long id)
    {
        if (Busy) return;
        _turns = [.. _history.Load(id)];
        ChatId = id;
        _history.Current = id;
        Changed?.Invoke();
    }

    /// <summary>A chat was deleted: if it is the one shown, a new chat takes its place.</summary>
    public void Forget(long id)
    {
        if (ChatId == id) NewChat();
    }
}
