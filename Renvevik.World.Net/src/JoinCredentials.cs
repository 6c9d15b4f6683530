using System.Text;

namespace Renvevik.World.Net;

/// <summary>How the client proves who it is under <c>AUTH_MODE</c>.</summary>
/// <remarks>
/// <para>
/// <b>Exactly one form may be set.</b> Carrying both turns the choice into a coin flip inside the
/// server, and the two behave differently, so the mistake would show up as "login randomly stops
/// working". The shape is built for this: a value is either one form or the other, never a mixture.
/// </para>
/// </remarks>
public sealed record JoinCredentials(string? DevName, string? Ticket, string? DevFaction = null)
{
    /// <summary>Dev-mode login as <paramref name="name"/>.</summary>
    /// <remarks>
    /// <para>
    /// <paramref name="faction"/> is only honoured on a character created here, because every later
    /// login resumes the stored sheet exactly. A mismatching <em>explicit</em> value is a client bug
    /// and the server refuses it; an unset one means "don't care".
    /// </para>
    /// </remarks>
    public static JoinCredentials Dev(string name, string? faction = null)
        => new(name, null, faction);

    /// <summary>Token login. The character is whichever one this account has active.</summary>
    /// <remarks>
    /// There is no name and no faction to supply.
    /// </remarks>
    public static JoinCredentials WithTicket(string ticket) => new(null, ticket);

    // Keeps the ticket itself out of ToString and therefore out of every log line.
    private bool PrintMembers(StringBuilder builder)
    {
        // Record types call PrintMembers from the generated ToString, so only what is appended
        // here ever appears there; the ticket shows only as "none" or "(hidden)".
        builder.Append("DevName = ").Append(DevName)
            .Append(", Ticket = ").Append(Ticket == null ? "none" : "(hidden)")
            .Append(", DevFaction = ").Append(DevFaction);
        // Returning true tells the generated ToString that members were written, so it keeps the
        // separating spaces around them.
        return true;
    }
}
