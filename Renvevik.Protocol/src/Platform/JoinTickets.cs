using System.Security.Cryptography;
using System.Text;

namespace Renvevik.Protocol.Platform;

/// <summary>Join tickets (§27.2): what the platform turns a session into when it sends a
/// client to a realm. One time, 30 seconds by default, held only by their Valkey digest.</summary>
public static class JoinTickets
{
    /// <summary>Opaque to the client and hard to guess: 32 random bytes, unpadded base64url.</summary>
    public const int Length = 43;

    /// <summary>Thirty seconds to land; a ticket past this is gone from the store's side.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);

    public static bool IsWellFormed(string? ticket)
    {
        // Exact length plus the base64url alphabet. This checks shape only, not whether the ticket
        // exists.
        return ticket is { Length: Length } && ticket.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }

    /// <summary>Where the ticket's record lives: the hex SHA-256 of the ticket's ASCII
    /// bytes. The ticket itself is never stored nor logged (§27.2).</summary>
    public static string StoreKey(string ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        // Hashing the ASCII bytes is enough because IsWellFormed allows only ASCII. The "ticket:"
        // prefix keeps these keys apart from other keys in the store.
        return "ticket:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(ticket)));
    }
}
