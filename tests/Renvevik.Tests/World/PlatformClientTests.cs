/*
 * Drives PlatformClient through an HttpMessageHandler that records each request path and builds
 * each reply from a callback, so no network is used. The tests cover decoding a success body,
 * polling the login queue until admitted, surfacing a problem body as an error, and the rules for
 * an acceptable API address.
 */
using System.Net;
using System.Text;
using Renvevik.World.Net.Platform;

namespace Renvevik.Tests.World;

/// <summary>PlatformClient through an HttpMessageHandler that answers in place of the login server.</summary>
public class PlatformClientTests
{
    /// <summary>
    /// Records each request's AbsolutePath in order before answering, so the tests can check the
    /// exact sequence of calls. Every reply is sent as UTF-8 JSON with the status the callback
    /// picks.
    /// </summary>
    internal sealed class Answers(Func<HttpRequestMessage, (HttpStatusCode Status, string Json)> answer) : HttpMessageHandler
    {
        public readonly List<string> Paths = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            var (status, json) = answer(request);
            return Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            });
        }
    }

    /// <summary>
    /// A successful sign-in body, also used as the fallback reply in the queue test.
    /// </summary>
    internal const string Token = """{"accessToken":"a","accessTokenExpiresInSeconds":900,"refreshToken":"r","username":"ash","isAdmin":false}""";

    private static PlatformClient Client(Answers handler) => new(new Uri("http://127.0.0.1:5080/"), handler);

    [Fact]
    public async Task AnAnswerIsDecoded()
    {
        var handler = new Answers(_ => (HttpStatusCode.OK, """{"realms":[]}"""));
        var result = await Client(handler).GetRealmsAsync("token");
        Assert.True(result.Ok);
        Assert.Empty(result.Value!.Realms);
        Assert.Equal(["/v1/realms"], handler.Paths);
    }

    [Fact]
    public async Task APlaceInTheLoginLineIsPolledUntilAdmittedThenLoggedIn()
    {
        var polls = 0;
        // The first login call, while polls is 0, gets 202 Accepted with a queue token. Each
        // status poll increments polls, so the first poll answers admitted false and the second
        // true. After that polls is 2, and the next login falls through to the Token reply. That
        // gives login, status, status, login.
        var handler = new Answers(request => request.RequestUri!.AbsolutePath switch
        {
            "/v1/auth/login" when polls == 0 => (HttpStatusCode.Accepted,
                """{"queueToken":"q","position":3,"estimatedWaitSeconds":null,"pollAfterSeconds":0,"admitted":false,"number":7,"admittedAs":null}"""),
            "/v1/login-queue/status" => (HttpStatusCode.OK,
                $$"""{"queueToken":"q","position":0,"estimatedWaitSeconds":null,"pollAfterSeconds":0,"admitted":{{(++polls >= 2 ? "true" : "false")}},"number":7,"admittedAs":1}"""),
            _ => (HttpStatusCode.OK, Token),
        });
        var result = await Client(handler).LoginAsync("ash", "a long phrase");
        Assert.True(result.Ok);
        Assert.Equal("ash", result.Value!.Username);
        Assert.Equal(["/v1/auth/login", "/v1/login-queue/status", "/v1/login-queue/status", "/v1/auth/login"], handler.Paths);
    }

    [Fact]
    public async Task AProblemAnswerIsShownAsItsText()
    {
        // The expectation is that the problem body's detail, not its title, becomes Error, and
        // that the HTTP status is carried on the result.
        var handler = new Answers(_ => (HttpStatusCode.Unauthorized,
            """{"title":"Sign-in refused","detail":"Wrong username or password.","status":401,"errors":{}}"""));
        var result = await Client(handler).LoginAsync("ash", "wrong password");
        Assert.False(result.Ok);
        Assert.Equal("Wrong username or password.", result.Error);
        Assert.Equal(HttpStatusCode.Unauthorized, result.Status);
    }

    [Fact]
    public void OnlyHttpsOrThisComputersHttpIsAnApiAddress()
    {
        Assert.NotNull(PlatformClient.TryParseApiAddress("http://127.0.0.1:5080/", out _));
        Assert.NotNull(PlatformClient.TryParseApiAddress("https://login.example:443/", out _));
        Assert.Null(PlatformClient.TryParseApiAddress("http://login.example/", out var plain));
        Assert.Contains("localhost", plain);
        Assert.Null(PlatformClient.TryParseApiAddress("https://login.example/v1", out var path));
        Assert.NotNull(path);
        Assert.Null(PlatformClient.TryParseApiAddress("ftp://127.0.0.1/", out _));
    }
}
