using System.Text.Json;

namespace Prinotor.Premium.Phones
{
    /// <summary>An iPhone or iPad recognised on this computer.</summary>
    public sealed record PhoneDevice(string Name, string ParsingName, string Id, bool IsIPhone = true)
    {
        /// <summary>The pronoun the instructions use : " iPhone " or " phone ".</summary>
        public string Noun => IsIPhone ? "iPhone" : "phone";
    }
}
