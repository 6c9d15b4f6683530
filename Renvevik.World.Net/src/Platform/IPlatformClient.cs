using Renvevik.Protocol.Platform;

namespace Renvevik.World.Net.Platform;

/// The surface of the login platform's client, so a test can stand it up in process
/// (<see cref="PlatformClient"/> is the real one, over HTTPS).
public interface IPlatformClient
{
    Uri BaseAddress { get; }

    /// <summary>
    /// Needs no access token; it is the one call made before signing in.
    /// </summary>
    Task<PlatformResult<ServerInfoResponse>> GetServerInfoAsync(CancellationToken cancel = default);

    /// <summary>
    /// Waits out the login line until the account answer or a failure arrives.
    /// </summary>
    Task<PlatformResult<RegisterResponse>> RegisterAsync(
        string username, string email, string password, string? inviteCode,
        CancellationToken cancel = default);

    /// <summary>
    /// Waits out the login line like RegisterAsync; a caller cancelling the wait gets an exception
    /// rather than a failure result.
    /// </summary>
    Task<PlatformResult<TokenResponse>> LoginAsync(
        string username, string password, CancellationToken cancel = default);

    /// <summary>
    /// "/v1/auth/login" once: the account ticket, or the place in the login line. The waiting
    /// surface is <see cref="IPlatformClient.LoginAsync"/>; a flow that wants to watch the place
    /// composes the calls here itself.
    /// </summary>
    Task<PlatformResult<Queueable<TokenResponse>>> LoginOrQueueAsync(
        string username, string password, string? queuePass,
        CancellationToken cancel = default);

    /// <summary>
    /// "/v1/accounts" once: the account answer, or the place in the login line.
    /// </summary>
    Task<PlatformResult<Queueable<RegisterResponse>>> RegisterOrQueueAsync(
        string username, string email, string password, string? inviteCode, string? queuePass,
        CancellationToken cancel = default);

    /// <summary>
    /// "/v1/login-queue/status" once: the place held by its token; admits nobody.
    /// </summary>
    Task<PlatformResult<LoginQueueStatus>> GetLoginQueueStatusAsync(
        string queueToken, CancellationToken cancel = default);

    /// <summary>
    /// "/v1/login-queue/leave" once: the place held by the token is given up without signing in.
    /// </summary>
    Task LeaveLoginQueueAsync(
        string queueToken, CancellationToken cancel = default);

    /// <summary>
    /// Goes to "/v1/auth/refresh" with no queue step and no bearer header; the refresh token rides
    /// in the body.
    /// </summary>
    Task<PlatformResult<TokenResponse>> RefreshAsync(
        string refreshToken, CancellationToken cancel = default);

    /// Best-effort: a failed call is not the caller's problem.
    Task LogoutAsync(string refreshToken, CancellationToken cancel = default);

    /// <summary>
    /// Calls from here on need the bearer access token that sign-in returned.
    /// </summary>
    Task<PlatformResult<RealmListResponse>> GetRealmsAsync(
        string accessToken, CancellationToken cancel = default);

    Task<PlatformResult<CharacterListResponse>> GetCharactersAsync(
        string accessToken, string realmId, CancellationToken cancel = default);

    Task<PlatformResult<CharacterSummary>> CreateCharacterAsync(
        string accessToken, string realmId, string name, string classId, string factionId,
        CancellationToken cancel = default);

    /// Confirmation by name is the platform's rule, not the caller's convenience — it rides
    /// the request.
    Task<PlatformResult<Done>> DeleteCharacterAsync(
        string accessToken, string realmId, long characterId, string confirmName,
        CancellationToken cancel = default);

    /// <summary>
    /// Standing in the requested realm's line: polls "GET /v1/realms/{realm_id}/queue" on the
    /// <see cref="RealmQueueStatus"/> rhythm until the ticket arrives, so the caller never sees
    /// the queue's "still waiting" answer where a ticket belongs. A flow that wants to show the
    /// place composes <see cref="RequestJoinOrQueueAsync"/> and
    /// <see cref="GetRealmQueueAsync"/> itself.
    /// </summary>
    Task<PlatformResult<JoinTicketResponse>> RequestJoinAsync(
        string accessToken, string realmId, long characterId, CancellationToken cancel = default);

    /// <summary>
    /// "POST {realm}/join" once: the join ticket, or the place in the realm's line.
    /// </summary>
    Task<PlatformResult<JoinAnswer>> RequestJoinOrQueueAsync(
        string accessToken, string realmId, long characterId, CancellationToken cancel = default);

    /// <summary>
    /// "GET {realm}/queue" once: the place in the requested realm's line; admits nobody.
    /// </summary>
    Task<PlatformResult<RealmQueueStatus>> GetRealmQueueAsync(
        string accessToken, string realmId, CancellationToken cancel = default);

    /// <summary>
    /// "DELETE {realm}/queue" once: gives up the place in the realm's line.
    /// </summary>
    Task<PlatformResult<Done>> LeaveRealmQueueAsync(
        string accessToken, string realmId, CancellationToken cancel = default);
}
