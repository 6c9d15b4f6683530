using Renvevik.Protocol.Platform;

namespace Renvevik.World.Net.Platform;

/// <summary>
/// A result that may be held back by a login queue, carried with that queue's status.
/// </summary>
public sealed record Queueable<T>(T Value, LoginQueueStatus Queued) where T : class;

/// <summary>
/// A join ticket together with the realm queue status returned beside it.
/// </summary>
public sealed record JoinAnswer(JoinTicketResponse Ticket, RealmQueueStatus Queued);
