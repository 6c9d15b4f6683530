/*
 * Pairs a join ticket response with a realm queue status.
 */
using Renvevik.Protocol.Platform;

namespace Renvevik.World.Net.Platform;

public sealed record JoinAnswer(JoinTicketResponse Ticket, RealmQueueStatus Queued);
