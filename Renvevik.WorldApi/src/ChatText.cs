using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// The line one chat message is printed as in the channel buffer, with who said it
/// and whether it was said or yelled.
/// </summary>
public static class ChatText
{
    public const string TooFast = "You're speaking too fast.";
    public const string TooLong = "That message is too long.";

    /// <summary>
    /// A server notice, prefixed so it cannot be mistaken for player talk.
    /// </summary>
    public const string SystemPrefix = "[Server]";

    /// <summary>
    /// A refused message prints as the rate-limit line, whatever its text. A system notice always
    /// gets the server prefix. Only then is the speaker compared with selfId, so a null selfId
    /// makes every line third person.
    /// </summary>
    public static string Line(in ChatMessage message, int? selfId)
    {
        if (message.Kind == ChatKind.TooFast) return TooFast;
        if (message.Kind == ChatKind.System) return SystemPrefix + " " + message.Text;
        var mine = message.SpeakerId == selfId;
        var verb = message.Kind == ChatKind.Yell ? "yells" : "says";
        // An empty or null speaker name is printed as "Someone".
        return mine
            ? "You " + (message.Kind == ChatKind.Yell ? "yell" : "say") + ": " + message.Text
            : (string.IsNullOrEmpty(message.SpeakerName) ? "Someone" : message.SpeakerName)
              + " " + verb + ": " + message.Text;
    }
}
