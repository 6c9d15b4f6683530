using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// World &amp; Sim API, chat: the chat log, saying or yelling a line, and GM commands.
/// </summary>
public interface IChat
{
    IReadOnlyList<ChatMessage> ChatMessages { get; }

    /// <summary>Submit a chat line; <paramref name="yell"/> yells instead of saying.</summary>
    void Say(string text, bool yell);

    /// <summary><c>/gm</c> — a GM command, judged by the server.</summary>
    void GmCommand(string text);
}

