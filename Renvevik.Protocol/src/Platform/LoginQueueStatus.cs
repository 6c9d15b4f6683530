using System.Text;

namespace Renvevik.Protocol.Platform;

/// <summary>
/// One login-queue poll: the queuer's current place in line, the wait estimate once one is
/// known, and whether the queuer has been admitted.
/// </summary>
/// <param name="QueueToken">The poll credential. Never printed by <see cref="ToString"/>.</param>
/// <param name="Position">The place in line.</param>
/// <param name="EstimatedWaitSeconds">Null while no estimate exists.</param>
/// <param name="PollAfterSeconds">How long the client waits before polling again.</param>
/// <param name="Admitted">True once the queuer has been let through.</param>
/// <param name="Number">The queue number assigned to this queuer.</param>
/// <param name="AdmittedAs">The identity the queuer was admitted as; null before admission.</param>
public sealed record LoginQueueStatus(
    string QueueToken,
    long Position,
    int? EstimatedWaitSeconds,
    int PollAfterSeconds,
    bool Admitted,
    long Number,
    long? AdmittedAs)
{
    /// <summary>Prints only the non-secret progress fields; the poll token stays out of logs.</summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // The compiler-generated ToString calls this override instead of listing every property,
        // so QueueToken, EstimatedWaitSeconds, PollAfterSeconds and AdmittedAs are all left out.
        // Any new field must be appended here by hand or it never shows up in logs.
        builder.Append("Position = ").Append(Position)
            .Append(", Admitted = ").Append(Admitted)
            .Append(", Number = ").Append(Number);
        // Returning true tells ToString that members were written, so it adds the spacing around
        // the braces.
        return true;
    }
}
