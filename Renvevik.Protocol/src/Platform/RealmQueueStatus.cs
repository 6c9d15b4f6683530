namespace Renvevik.Protocol.Platform;

/// <summary>
/// A realm's own queue status, in the same position vocabulary as the login queue.
/// </summary>
/// <param name="RealmId">The realm this queue belongs to.</param>
/// <param name="RealmName">The human-readable realm name.</param>
/// <param name="Position">The place in line.</param>
/// <param name="EstimatedWaitSeconds">Null until an estimate exists.</param>
/// <param name="PollAfterSeconds">How long the client waits before polling again.</param>
/// <param name="Number">The queue number assigned to this queuer.</param>
/// <param name="Ticket">The journey ticket for the realm.</param>
/// <param name="AdmittedAs">The realm-side identity once admitted; null otherwise.</param>
public sealed record RealmQueueStatus(
    string RealmId,
    string RealmName,
    long Position,
    int? EstimatedWaitSeconds,
    int PollAfterSeconds,
    long Number,
    JoinTicketResponse Ticket,
    long? AdmittedAs = default);
