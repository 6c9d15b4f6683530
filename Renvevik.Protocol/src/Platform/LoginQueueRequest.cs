using System.Text;

namespace Renvevik.Protocol.Platform;

/// <summary>
/// A login-queue poll request carrying the poll credential.
/// </summary>
/// <param name="QueueToken">The poll credential. Never printed by <see cref="ToString"/>.</param>
public sealed record LoginQueueRequest(string QueueToken)
{
    /// <summary>Hides the token so it never reaches a log.</summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // A fixed marker, so the output shows the field exists without revealing its value, even
        // when empty.
        builder.Append("QueueToken = (hidden)");
        return true;
    }
}
