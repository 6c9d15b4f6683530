using System.Text;

namespace Renvevik.Protocol.Platform;

/// <summary>What the account service hands a player so they can play on a realm.
/// </summary>
/// <param name="Ticket">A signed ticket the realm checks locally; never the password.</param>
/// <param name="ServerKind">One of <see cref="PlatformKinds"/>.</param>
/// <param name="ServerId">Which sim world the realm runs.</param>
public sealed record JoinTicketResponse(
    string Ticket,
    string Host,
    int Port,
    string ServerKind,
    string ServerId,
    string ServerName,
    int ExpiresInSeconds)
{
    /// <summary>Keeps the ticket itself out of anything that prints the response, such as a log line.</summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // The ticket is a bearer credential, so fixed text stands in for it. Host, port, kind and
        // id still print so a log line shows where a join was sent.
        builder.Append("Ticket = (hidden), Host = ").Append(Host)
            .Append(", Port = ").Append(Port)
            .Append(", ServerKind = ").Append(ServerKind)
            .Append(", ServerId = ").Append(ServerId);
        // Returning true tells the record's generated ToString that members were written, so it
        // adds the closing space and brace.
        return true;
    }
}
