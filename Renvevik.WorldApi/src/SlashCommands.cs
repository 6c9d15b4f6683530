using System;
using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// Typed slash commands, shared by every viewer: the server is the one authority
/// over a duel, so a viewer asks rather than deciding.
/// </summary>
public enum SlashCommand
{
    /// <summary>
    /// None, as the default, stands for no command; Unknown is kept apart for slash text that is
    /// not recognized.
    /// </summary>
    None,
    Say,
    Yell,
    Duel,
    Yield,
    Pvp,
    /// <summary>A GM command; <see cref="IWorld.GmCommand"/> sends it.</summary>
    Gm,
    Unknown,
}

public static class SlashCommands
{
    public const string Unknown = "Unknown command.";
    public const string NoTarget = "You have no target.";

    /// <summary>
    /// A null or blank line is None, so nothing is sent. A line without a leading slash is plain
    /// Say. Matching is case-insensitive, and any text after the first space is ignored.
    /// </summary>
    public static SlashCommand Parse(string line)
    {
        var trimmed = (line ?? string.Empty).Trim();
        if (trimmed.Length == 0) return SlashCommand.None;
        if (trimmed[0] != '/') return SlashCommand.Say;
        var firstSpace = trimmed.IndexOf(' ', StringComparison.Ordinal);
        // Only the first space splits the command word, so a tab after the word keeps it unknown.
        var word = (firstSpace < 0 ? trimmed : trimmed[..firstSpace]).ToLowerInvariant();
        return word switch
        {
            "/duel" => SlashCommand.Duel,
            "/yield" => SlashCommand.Yield,
            "/pvp" => SlashCommand.Pvp,
            "/say" or "/s" => SlashCommand.Say,
            "/yell" or "/y" => SlashCommand.Yell,
            "/kick" or "/mute" or "/who" or "/unmute" or "/setlevel" or "/announce"
                => SlashCommand.Gm,
            _ => SlashCommand.Unknown,
        };
    }

    /// <summary>
    /// The text after the chat prefix, language markup cleaned to plain text
    /// (<c>docs/features.md</c>, "Languages and rank speech"): an empty string when
    /// there is none, and the whole line for anything that is not chat.
    /// </summary>
    public static string MessageOf(string line)
    {
        // Plain chat keeps the whole line. For a slash command, everything after the first space
        // is taken, and with no space the message is empty.
        var trimmed = (line ?? string.Empty).Trim();
        if (trimmed.Length > 0 && trimmed[0] != '/') return FactionSpeech.Clean(trimmed);
        var firstSpace = trimmed.IndexOf(' ', StringComparison.Ordinal);
        return firstSpace < 0 ? string.Empty : FactionSpeech.Clean(trimmed[(firstSpace + 1)..]);
    }

    /// <summary>
    /// Runs a typed command against <paramref name="world"/>, returning the line
    /// to show for a command handled on the spot, or null when it was sent.
    /// </summary>
    public static string? Run(IWorld world, string line)
    {
        ArgumentNullException.ThrowIfNull(world);
        switch (Parse(line))
        {
            // Without a positive target id, no request is sent.
            case SlashCommand.Duel when world.TargetId is { } target && target > 0:
                world.ChallengeToDuel(target);
                return null;
            case SlashCommand.Duel:
                return NoTarget;
            case SlashCommand.Yield:
                world.YieldDuel();
                return null;
            case SlashCommand.Pvp:
                // A PvP realm has the flag on for everyone and the command does nothing.
                if (world.RealmType == RealmType.PvP)
                    return "This is a PvP realm: you can always be attacked by the other faction.";
                // The current toggle is flipped, and the reply reflects the state just requested,
                // not a confirmed one.
                var on = !world.PvpToggle;
                world.SetPvp(on);
                return on ? "You are now flagged for PvP." : FactionText.FlagOff(world.PvpFlagSeconds);
            case SlashCommand.Say:
            case SlashCommand.Yell:
                // The 120-character limit applies after markup is cleaned. An empty message sends
                // nothing and shows no line.
                var message = MessageOf(line);
                if (message.Length > 120) return ChatText.TooLong;
                if (message.Length > 0) world.Say(message, Parse(line) == SlashCommand.Yell);
                return null;
            case SlashCommand.Gm:
                // The whole line to the server, which owns the parse, the rank check
                // and the reply (`docs/features.md`, "GM commands"). Cleaned of
                // markup, as the server will clean it anyway.
                var gmLine = FactionSpeech.Clean((line ?? string.Empty).Trim()[1..]);
                // GM lines get a wider limit of 240, counted after the slash is dropped and the
                // line cleaned.
                if (gmLine.Length > 240) return ChatText.TooLong;
                world.GmCommand(gmLine);
                return null;
            case SlashCommand.Unknown:
                return Unknown;
            default:
                return null;
        }
    }
}
