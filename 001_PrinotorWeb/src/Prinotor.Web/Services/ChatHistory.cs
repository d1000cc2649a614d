using System.Text.Json;
using System.Text.Json.Serialization;
using Prinotor.Core.Catalog;

namespace Prinotor.Web.Services;

/// <summary>The chats kept on this PC, and which one is open. One for the whole app, so a conversation
/// outlives the panel's circuits: a reload or another tab carries on with it.</summary>
public sealed class ChatHistory(CatalogDb catalog)
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public event Action? Changed;

    /// <summary>The chat last open, which a new session carries on with; null for a new chat.</summary>
    public long? Current { get; set; }

    /// <summary>Every chat, the last used first.</summary>
    public IReadOnlyList<ChatSummary> List() => catalog.GetChats();

    /// <summary>A chat's turns; none when it is gone.</summary>
    public IReadOnlyList<ChatTurn> Load(long id)
        => catalog.GetChatTurns(id) is { } json ? JsonSerializer.Deserialize<List<ChatTurn>>(json, Json) ?? [] : [];

    /// <summary>Saves a chat, titled by its first question. Returns its id, a new one the first time.</summary>
    public long Save(long? id, IReadOnlyList<ChatTurn> turns)
    {
        var title = turns.FirstOrDefault(t => t.Role == "user")?.Text ?? "";
        var saved = catalog.SaveChat(id, title, JsonSerializer.Serialize(turns, Json));
        Changed?.Invoke();
        return saved;
    }

    public void Delete(long id)
    {
        catalog.DeleteChat(id);
        if (Current == id) Current = null;
        Changed?.Invoke();
    }

    public void DeleteAll()
    {
        catalog.DeleteAllChats();
        Current = null;
        Changed?.Invoke();
    }
}
