using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Renvevik.Protocol.Platform;

namespace Renvevik.World.Net.Platform;

/// What <see cref="IPlatformClient.LoginOrQueueAsync"/> found: an account ticket answer, or the
/// place the account joined in the login line. Exactly one half is set.
public sealed record Queueable<T>(T? Value, LoginQueueStatus? Queued) where T : class;

/// <summary>
/// The login platform's client, over HTTPS. Every request carries the game's user agent.
/// <para>
/// A plain <c>http://</c> address is allowed for exactly one host, this computer (see
/// <see cref="TryParseApiAddress"/>). A certificate the system doesn't trust is told to the
/// tester as such and never silently accepted. A <see cref="HttpMessageHandler"/> of the
/// caller's own can stand in, which is how the tests run; <see cref="WithTrustedRoot"/> adds a
/// single development root for the local server.
/// </para>
/// </summary>
public sealed class PlatformClient : IPlatformClient, IDisposable
{
    private readonly HttpClient _http;

    public PlatformClient(Uri baseAddress, HttpMessageHandler? handler = null)
    {
        // Only a handler the caller passed in is left undisposed here; the caller keeps owning it,
        // so a test can reuse one handler across several clients.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = baseAddress;
        // Every call shares this 15 second limit; when it runs out, SendAsync sees a
        // TaskCanceledException whose token was never cancelled and reports it as "didn't answer
        // in time".
        _http.Timeout = TimeSpan.FromSeconds(15);
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Renvevik", "0.4"));
        // Kept apart from _http.BaseAddress so the failure messages can name the authority without
        // touching the HttpClient.
        BaseAddress = baseAddress;
    }

    /// The client trusting what the system trusts, and besides that only chains that build to
    /// <paramref name="root"/>. For the local server's development certificate.
    public static PlatformClient WithTrustedRoot(Uri baseAddress, X509Certificate2 root) =>
        new(baseAddress,
            new SocketsHttpHandler
            {
                SslOptions =
                {
                    RemoteCertificateValidationCallback = (_, certificate, presented, errors) =>
                        IsTrusted(certificate as X509Certificate2, presented, errors, root),
                },
            },
            ownsHandler: true);

    /// <summary>
    /// Used only by WithTrustedRoot, where the client owns and disposes the SocketsHttpHandler it
    /// builds, since no one else holds it.
    /// </summary>
    private PlatformClient(Uri baseAddress, HttpMessageHandler handler, bool ownsHandler)
    {
        _http = new HttpClient(handler, ownsHandler)
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(15),
        };
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Renvevik", "0.4"));
        BaseAddress = baseAddress;
    }

    public Uri BaseAddress { get; }

    /// <summary>The policy itself, separate from the connection: what the system already trusts
    /// passes; otherwise only a chain error is forgiven, and only when the certificate builds a
    /// chain to <paramref name="root"/> as the sole trusted root.</summary>
    internal static bool IsTrusted(
        X509Certificate2? certificate,
        X509Chain? presented,
        SslPolicyErrors errors,
        X509Certificate2 root)
    {
        // A chain the system already trusts never reaches the pinned-root check, so the pinned
        // root only adds trust and never narrows it.
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }

        // Forgiveness covers chain errors alone; a name mismatch or an absent certificate fails
        // even when the chain would build to the root.
        if (certificate is null
            || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
        {
            return false;
        }

        using var chain = new X509Chain();
        // CustomRootTrust ignores the machine's store, so only chains ending in root can build
        // here.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        // A development root carries no revocation endpoint, so checking revocation would fail
        // every local chain.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

        // The presented chain's other members ride along as extra stores so intermediates are
        // found; CustomRootTrust still anchors the chain in the pinned root only.
        if (presented is not null)
        {
            foreach (var element in presented.ChainElements)
            {
                // The leaf is skipped because it is the certificate being built; only the other
                // members are added as possible intermediates.
                if (!element.Certificate.Equals(certificate))
                {
                    chain.ChainPolicy.ExtraStore.Add(element.Certificate);
                }
            }
        }

        return chain.Build(certificate);
    }

    /// A place to talk to, exactly as the website line is: https, or plain http for this
    /// computer (the single exemption), and nothing else.
    public static Uri? TryParseApiAddress(string text, out string? error)
    {
        error = null;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var api)
            || (api.Scheme != Uri.UriSchemeHttps && api.Scheme != Uri.UriSchemeHttp)
            || api.PathAndQuery != "/")
        {
            error = "The API address must look like https://host:port";
            return null;
        }

        // IsLoopback covers localhost, 127.x and ::1; any other host over plain http is refused
        // even though its form is valid.
        if (api.Scheme == Uri.UriSchemeHttp && !api.IsLoopback)
        {
            error = "Plain http:// is allowed only for this computer (localhost); use https:// for anything else.";
            return null;
        }

        return api;
    }

    /// <summary>
    /// Registers, standing in the login line when it is full: <see cref="WaitInQueueAsync"/>
    /// polls the place until it is admitted and then asks again with the place's token.
    /// </summary>
    public Task<PlatformResult<RegisterResponse>> RegisterAsync(
        string username, string email, string password, string? inviteCode, CancellationToken cancel = default) =>
        WaitInQueueAsync(
            pass => RegisterOrQueueAsync(username, email, password, inviteCode, pass, cancel),
            cancel);

    /// <summary>
    /// Login waits out the login line exactly as RegisterAsync does, through WaitInQueueAsync.
    /// </summary>
    public Task<PlatformResult<TokenResponse>> LoginAsync(
        string username, string password, CancellationToken cancel = default) =>
        WaitInQueueAsync(pass => LoginOrQueueAsync(username, password, pass, cancel), cancel);

    /// <summary>
    /// "/v1/accounts" once: the account answer, or the place in the login line.
    /// <paramref name="queuePass"/> is the token of a place already admitted, sent along with
    /// the request; a blank invite code is sent as none.
    /// </summary>
    public Task<PlatformResult<Queueable<RegisterResponse>>> RegisterOrQueueAsync(
        string username, string email, string password, string? inviteCode, string? queuePass,
        CancellationToken cancel = default) =>
        SendQueueableAsync<RegisterResponse>(
            "/v1/accounts",
            JsonContent.Create(
                new RegisterRequest(
                    username,
                    email,
                    password,
                    queuePass,
                    string.IsNullOrWhiteSpace(inviteCode) ? null : inviteCode),
                options: PlatformJson.Lenient),
            cancel);

    /// <summary>
    /// "/v1/auth/login" once: the account ticket, or the place in the line. Callers that want
    /// to wait rather than watch the place take <see cref="LoginAsync"/>.
    /// </summary>
    public Task<PlatformResult<Queueable<TokenResponse>>> LoginOrQueueAsync(
        string username, string password, string? queuePass, CancellationToken cancel = default) =>
        SendQueueableAsync<TokenResponse>(
            "/v1/auth/login",
            JsonContent.Create(new LoginRequest(username, password, queuePass), options: PlatformJson.Lenient),
            cancel);

    /// "/v1/login-queue/status" once: the place in the account line — its position, the polling
    /// rhythm — readable by the one who holds the queue token, admits nobody.
    public Task<PlatformResult<LoginQueueStatus>> GetLoginQueueStatusAsync(
        string queueToken, CancellationToken cancel = default) =>
        SendAsync<LoginQueueStatus>(
            HttpMethod.Post, "/v1/login-queue/status", JsonContent.Create(new LoginQueueRequest(queueToken), options: PlatformJson.Lenient), null, cancel);

    /// "/v1/login-queue/leave" once: gives up the place held by the token. The answer is not
    /// reported to the caller.
    public async Task LeaveLoginQueueAsync(
        string queueToken, CancellationToken cancel = default) =>
        await SendAsync<Done>(
            HttpMethod.Post, "/v1/login-queue/leave", JsonContent.Create(new LoginQueueRequest(queueToken), options: PlatformJson.Lenient), null, cancel)
            .ConfigureAwait(false);

    /// <summary>
    /// Runs <paramref name="attempt"/>; while the answer is a place in the line, polls
    /// "/v1/login-queue/status" on the place's own rhythm until it is admitted, then tries again
    /// with the token the place earned. Any failure ends the wait, and so does
    /// <paramref name="cancel"/>.
    /// </summary>
    public async Task<PlatformResult<T>> WaitInQueueAsync<T>(
        Func<string?, Task<PlatformResult<Queueable<T>>>> attempt, CancellationToken cancel = default)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(attempt);
        var queuePass = default(string?);
        // The first attempt carries no pass; only a place that has been admitted gives one.
        var result = await attempt(queuePass).ConfigureAwait(false);
        while (true)
        {
            if (!result.Ok)
            {
                // FieldErrors travel only from the attempt; a failed status poll below carries
                // none.
                return PlatformResult<T>.Failure(result.Error!, result.Status, result.FieldErrors);
            }

            if (result.Value!.Value is { } answered)
            {
                // A place admitted after waiting still ends in a fresh attempt, so the status
                // returned is the one from that last attempt.
                return PlatformResult<T>.Success(answered, result.Status!.Value);
            }

            var place = result.Value.Queued!;
            // A place that comes back already admitted skips polling and is retried at once.
            while (!place.Admitted)
            {
                // PollAfterSeconds is used as given; 0 polls with no pause, which differs from the
                // realm line's one-second floor. Cancelling throws here rather than returning a
                // failure.
                await Task.Delay(TimeSpan.FromSeconds(place.PollAfterSeconds), cancel).ConfigureAwait(false);
                var status = await GetLoginQueueStatusAsync(place.QueueToken, cancel).ConfigureAwait(false);
                if (!status.Ok)
                {
                    return PlatformResult<T>.Failure(status.Error!, status.Status);
                }

                place = status.Value!;
            }

            // The outer loop repeats when a retry with the pass is queued again, so a server that
            // keeps queueing keeps this wait going.
            queuePass = place.QueueToken;
            result = await attempt(queuePass).ConfigureAwait(false);
        }
    }

    public Task<PlatformResult<TokenResponse>> RefreshAsync(
        string refreshToken, CancellationToken cancel = default) =>
        SendAsync<TokenResponse>(
            HttpMethod.Post,
            "/v1/auth/refresh",
            JsonContent.Create(new RefreshRequest(refreshToken), options: PlatformJson.Lenient),
            null,
            cancel);

    public Task<PlatformResult<AccountResponse>> GetAccountAsync(
        string accessToken, CancellationToken cancel = default) =>
        SendAsync<AccountResponse>(HttpMethod.Get, "/v1/account", null, accessToken, cancel);

    public Task<PlatformResult<ServerInfoResponse>> GetServerInfoAsync(
        CancellationToken cancel = default) =>
        SendAsync<ServerInfoResponse>(HttpMethod.Get, "/v1/server", null, null, cancel);

    public Task<PlatformResult<RealmListResponse>> GetRealmsAsync(
        string accessToken, CancellationToken cancel = default) =>
        SendAsync<RealmListResponse>(HttpMethod.Get, "/v1/realms", null, accessToken, cancel);

    public Task<PlatformResult<CharacterListResponse>> GetCharactersAsync(
        string accessToken, string realmId, CancellationToken cancel = default) =>
        SendAsync<CharacterListResponse>(
            HttpMethod.Get,
            $"/v1/realms/{Uri.EscapeDataString(realmId)}/characters",
            null,
            accessToken,
            cancel);

    public Task<PlatformResult<CharacterSummary>> CreateCharacterAsync(
        string accessToken, string realmId, string name, string classId, string factionId,
        CancellationToken cancel = default) =>
        SendAsync<CharacterSummary>(
            HttpMethod.Post,
            $"/v1/realms/{Uri.EscapeDataString(realmId)}/characters",
            JsonContent.Create(
                new CreateCharacterRequest(name, classId, factionId), options: PlatformJson.Lenient),
            accessToken,
            cancel);

    public Task<PlatformResult<Done>> DeleteCharacterAsync(
        string accessToken, string realmId, long characterId, string confirmName,
        CancellationToken cancel = default) =>
        SendAsync<Done>(
            HttpMethod.Delete,
            $"/v1/realms/{Uri.EscapeDataString(realmId)}/characters/{characterId}",
            JsonContent.Create(new DeleteCharacterRequest(confirmName), options: PlatformJson.Lenient),
            accessToken,
            cancel);

    /// <summary>
    /// Standing in the requested realm's line: polls the place until the ticket arrives, so the
    /// caller never sees the queue's "still waiting" answer where a ticket belongs. The flow
    /// that wants to watch a place takes <see cref="RequestJoinOrQueueAsync"/> and owns every
    /// step itself.
    /// </summary>
    public async Task<PlatformResult<JoinTicketResponse>> RequestJoinAsync(
        string accessToken, string realmId, long characterId, CancellationToken cancel = default)
    {
        var answer = await RequestJoinOrQueueAsync(accessToken, realmId, characterId, cancel)
            .ConfigureAwait(false);
        if (!answer.Ok)
        {
            return PlatformResult<JoinTicketResponse>.Failure(answer.Error!, answer.Status, answer.FieldErrors);
        }

        // First answer in hand. A ticket ends it; otherwise poll the place, at least a second
        // apart, until it carries the ticket.
        var place = answer.Value!.Queued;
        // Stops on the first ticket, whether in the first answer or a later place; a first answer
        // with neither ends the loop at once.
        while (answer.Value.Ticket is null && place is not null && place.Ticket is null)
        {
            // Math.Max keeps a PollAfterSeconds of 0 or less from polling with no pause; 0 becomes
            // 1 second.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, place.PollAfterSeconds)), cancel).ConfigureAwait(false);
            var status = await GetRealmQueueAsync(accessToken, realmId, cancel).ConfigureAwait(false);
            if (!status.Ok)
            {
                return PlatformResult<JoinTicketResponse>.Failure(status.Error!, status.Status);
            }

            place = status.Value!;
        }

        // Reports 200 even when the ticket came from a queue poll and not from the join call
        // itself.
        return PlatformResult<JoinTicketResponse>.Success(answer.Value.Ticket ?? place!.Ticket!, System.Net.HttpStatusCode.OK);
    }

    /// <summary>
    /// "POST {realm}/join" once: the join ticket, or, on 202, the place in the realm's line.
    /// </summary>
    public async Task<PlatformResult<JoinAnswer>> RequestJoinOrQueueAsync(
        string accessToken, string realmId, long characterId, CancellationToken cancel = default)
    {
        var raw = await SendAsync<RawAnswer>(
            HttpMethod.Post,
            $"/v1/realms/{Uri.EscapeDataString(realmId)}/join",
            JsonContent.Create(new JoinRealmRequest(characterId), options: PlatformJson.Lenient),
            accessToken,
            cancel).ConfigureAwait(false);
        if (!raw.Ok)
        {
            return PlatformResult<JoinAnswer>.Failure(raw.Error!, raw.Status, raw.FieldErrors);
        }

        try
        {
            // The status code alone decides the shape: 202 is read as a queue place, any other
            // success as a ticket.
            JoinAnswer? answer = raw.Status == System.Net.HttpStatusCode.Accepted
                ? JsonSerializer.Deserialize<RealmQueueStatus>(raw.Value!.Text, PlatformJson.Lenient)
                    is { } queued ? new JoinAnswer(null, queued) : null
                : JsonSerializer.Deserialize<JoinTicketResponse>(raw.Value!.Text, PlatformJson.Lenient)
                    is { } ticket ? new JoinAnswer(ticket, null) : null;
            return answer is null
                ? PlatformResult<JoinAnswer>.Failure("The login server sent an empty answer.", raw.Status)
                : PlatformResult<JoinAnswer>.Success(answer, raw.Status!.Value);
        }
        catch (JsonException)
        {
            return PlatformResult<JoinAnswer>.Failure(
                $"The login server sent an answer this client doesn't understand ({(int)raw.Status!.Value}).",
                raw.Status);
        }
    }

    /// <summary>
    /// "GET {realm}/queue" once: the place in the requested realm's line.
    /// </summary>
    public Task<PlatformResult<RealmQueueStatus>> GetRealmQueueAsync(
        string accessToken, string realmId, CancellationToken cancel = default) =>
        SendAsync<RealmQueueStatus>(
            HttpMethod.Get,
            $"/v1/realms/{Uri.EscapeDataString(realmId)}/queue",
            null,
            accessToken,
            cancel);

    /// "DELETE {realm}/queue" once: gives up the place in the realm's line.
    public Task<PlatformResult<Done>> LeaveRealmQueueAsync(
        string accessToken, string realmId, CancellationToken cancel = default) =>
        SendAsync<Done>(HttpMethod.Delete, $"/v1/realms/{Uri.EscapeDataString(realmId)}/queue", null, accessToken, cancel);

    /// Best-effort: the answer doesn't matter, and a transport failure or a timeout is
    /// swallowed.
    public async Task LogoutAsync(string refreshToken, CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/auth/logout")
        {
            Content = JsonContent.Create(new RefreshRequest(refreshToken), options: PlatformJson.Lenient),
        };
        try
        {
            // The response is disposed unread; its status is ignored on purpose.
            using var response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The loopback message points at the local docker setup; other hosts get a generic network
    /// hint.
    /// </summary>
    internal static string Unreachable(Uri api) => api.IsLoopback
        ? $"Can't reach the login server at {api.Authority}. Start the local servers with: "
          + "docker compose -f deploy/platform/docker-compose.yml up -d (see deploy/README.md)."
        : $"Can't reach the login server at {api.Authority}. Check your internet connection, or try again later.";

    /// <summary>Maps any deserialization failure to the false result — a truncated answer or
    /// one missing required data is the same "sent an answer this client doesn't understand"
    /// as malformed JSON. An error answer is read as a problem only when it says it is JSON;
    /// otherwise the failure names its status and reason phrase.</summary>
    private async Task<PlatformResult<T>> SendAsync<T>(
        HttpMethod method, string path, HttpContent? body, string? accessToken, CancellationToken cancel)
        where T : class
    {
        using var request = new HttpRequestMessage(method, path) { Content = body };
        if (accessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
        }
        catch (HttpRequestException trust) when (trust.InnerException is AuthenticationException)
        {
            // The certificate was refused, named as such rather than as an unreachable server.
            return PlatformResult<T>.Failure(
                "The login server at " + BaseAddress.Authority + " has a certificate this PC "
                + "doesn't trust. For the local server, trust Caddy's certificate once "
                + "(deploy/README.md).");
        }
        catch (HttpRequestException)
        {
            return PlatformResult<T>.Failure(Unreachable(BaseAddress));
        }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
        {
            return PlatformResult<T>.Failure("The login server didn't answer in time; try again.");
        }

        using (response)
        {
            // Read even on failure, so an error body can be turned into a problem detail.
            var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            try
            {
                // Done skips decoding, so any success body, or none, counts as done.
                if (response.IsSuccessStatusCode && typeof(T) == typeof(Done))
                {
                    return PlatformResult<T>.Success((T)(object)new Done(), response.StatusCode);
                }

                // RawAnswer hands back the body undecoded, for callers that pick the type by
                // status.
                if (response.IsSuccessStatusCode && typeof(T) == typeof(RawAnswer))
                {
                    return PlatformResult<T>.Success((T)(object)new RawAnswer(text), response.StatusCode);
                }

                if (response.IsSuccessStatusCode)
                {
                    // A body of literal "null" decodes to null and is reported as empty; a blank
                    // body throws JsonException and is reported as not understood.
                    var value = JsonSerializer.Deserialize<T>(text, PlatformJson.Lenient);
                    return value is null
                        ? PlatformResult<T>.Failure("The login server sent an empty answer.", response.StatusCode)
                        : PlatformResult<T>.Success(value, response.StatusCode);
                }

                // An error body is decoded only when it is JSON; any other page (a proxy's,
                // an HTML one) falls back to the status and reason phrase.
                var problem = text.Length > 0 && (response.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.Ordinal) ?? false)
                    ? JsonSerializer.Deserialize<ProblemResponse>(text, PlatformJson.Lenient)
                    : null;

                return PlatformResult<T>.Failure(
                    problem?.Detail ?? problem?.Title
                        ?? $"The login server answered {(int)response.StatusCode} {response.ReasonPhrase}.",
                    response.StatusCode,
                    problem?.Errors);
            }
            catch (JsonException)
            {
                return PlatformResult<T>.Failure(
                    $"The login server sent an answer this client doesn't understand ({(int)response.StatusCode}).",
                    response.StatusCode);
            }
        }
    }

    /// <summary>A POST to "/v1/accounts" or "/v1/auth/login": a 202 answer is a place in the
    /// login line, any other success the account answer.</summary>
    private async Task<PlatformResult<Queueable<T>>> SendQueueableAsync<T>(
        string path, HttpContent body, CancellationToken cancel)
        where T : class
    {
        var raw = await SendAsync<RawAnswer>(HttpMethod.Post, path, body, null, cancel).ConfigureAwait(false);
        if (!raw.Ok)
        {
            return PlatformResult<Queueable<T>>.Failure(raw.Error!, raw.Status, raw.FieldErrors);
        }

        try
        {
            Queueable<T>? queueable = raw.Status == System.Net.HttpStatusCode.Accepted
                ? JsonSerializer.Deserialize<LoginQueueStatus>(raw.Value!.Text, PlatformJson.Lenient) is { } status
                    ? new Queueable<T>(null, status) : null
                : JsonSerializer.Deserialize<T>(raw.Value!.Text, PlatformJson.Lenient) is { } answer
                    ? new Queueable<T>(answer, null) : null;
            // A literal null body for either shape is reported as empty, not as a success with
            // nothing in it.
            return queueable is null
                ? PlatformResult<Queueable<T>>.Failure("The login server sent an empty answer.", raw.Status)
                : PlatformResult<Queueable<T>>.Success(queueable, raw.Status!.Value);
        }
        catch (JsonException)
        {
            return PlatformResult<Queueable<T>>.Failure(
                $"The login server sent an answer this client doesn't understand ({(int)raw.Status!.Value}).",
                raw.Status);
        }
    }

    /// A body the caller will decode itself, once it knows from the status what it holds.
    private sealed record RawAnswer(string Text);
}
