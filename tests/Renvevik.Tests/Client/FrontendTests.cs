/*
 * Drives FrontendController through sign-in, the realm list, the character list and the join,
 * against a PlatformClient whose HTTP answers come from an Answers stub that picks a reply by
 * request path; Answers and Token come from PlatformClientTests. Each step that calls the server
 * is started by a controller method and then awaited through WaitAsync before Screen is checked,
 * so every test keeps that order: act, wait, assert. SignedIn is the shared path to the Realms
 * screen, and the other tests build their own controller when they need other answers or no call
 * at all.
 */
using System.Net;
using Renvevik.Client.Frontend;
using Renvevik.World.Net.Platform;
using static Renvevik.Tests.World.PlatformClientTests;

namespace Renvevik.Tests.Client;

/// <summary>The front screens moving on the login server's answers.</summary>
public class FrontendTests
{
    /// <summary>
    /// One realm with protocol version 22 and content hash "hash", both of which the controller
    /// built in Frontend accepts, so OpenRealm is not stopped by Incompatibility.
    /// </summary>
    private const string Realms = """{"realms":[{"id":"meadow","name":"Oath Meadow","type":"pve","population":"low","status":"open","protocolVersion":22,"contentHash":"hash"}]}""";
    private const string Characters = """{"realmId":"meadow","characters":[{"id":7,"name":"Ash","faction":"oathbound","createdAt":"2026-12-01T00:00:00Z","lastPlayedAt":null,"classId":"vowblade","level":3}],"maxCharacters":10}""";
    /// <summary>
    /// The join call's answer; of its fields the test checks only the ticket value "t", through
    /// TakeTicket.
    /// </summary>
    private const string Ticket = """{"ticket":"t","host":"127.0.0.1","port":7777,"serverKind":"dev","serverId":"meadow","serverName":"Oath Meadow","expiresInSeconds":30}""";

    /// <summary>
    /// Each controller keeps its preferences in a fresh temporary folder, so no test reads a choice
    /// saved by another; the last argument is the content hash that Incompatibility compares a
    /// realm's hash against.
    /// </summary>
    private static FrontendController Frontend(Answers answers) => new(
        new PlatformClient(new Uri("http://127.0.0.1:5080/"), answers),
        new ClientPreferences(Path.Combine(Path.GetTempPath(), "renvevik-" + Guid.NewGuid().ToString("N"), "client.json")),
        "127.0.0.1:7777", "hash");

    /// <summary>A front screen signed in at a platform that answers every call of the way into a realm.</summary>
    private static async Task<FrontendController> SignedIn()
    {
        // Only these four paths succeed; a call to any other path gets 404 with an empty body.
        var frontend = Frontend(new Answers(request => request.RequestUri!.AbsolutePath switch
        {
            "/v1/auth/login" => (HttpStatusCode.OK, Token),
            "/v1/realms" => (HttpStatusCode.OK, Realms),
            "/v1/realms/meadow/characters" => (HttpStatusCode.OK, Characters),
            "/v1/realms/meadow/join" => (HttpStatusCode.OK, Ticket),
            _ => (HttpStatusCode.NotFound, "{}"),
        }));
        frontend.Username = "ash";
        frontend.Password = "a long phrase";
        frontend.SubmitLogin();
        // Screen is read only after WaitAsync; by then the realm list has been fetched too, since
        // RealmList is used below without another wait.
        await frontend.WaitAsync();
        Assert.Equal(FrontendScreen.Realms, frontend.Screen);
        return frontend;
    }

    [Fact]
    public async Task SigningInListsTheRealmsThenTheCharactersThenJoinsWithATicket()
    {
        var frontend = await SignedIn();
        Assert.Equal("Oath Meadow", Assert.Single(frontend.RealmList).Name);

        // The realm is taken from RealmList, as the realm screen would hand it over.
        frontend.OpenRealm(frontend.RealmList[0]);
        await frontend.WaitAsync();
        Assert.Equal(FrontendScreen.Characters, frontend.Screen);
        frontend.SelectCharacter(Assert.Single(frontend.Characters));

        frontend.EnterWorld();
        await frontend.WaitAsync();
        Assert.Equal(FrontendScreen.Joining, frontend.Screen);
        // TakeChoice and TakeTicket hand over what the controller decided, for the program to act
        // on; JoinRealm comes with the ticket from the join call.
        Assert.Equal(FrontendChoice.JoinRealm, frontend.TakeChoice());
        Assert.Equal("t", frontend.TakeTicket()!.Ticket);
    }

    [Fact]
    public async Task OnceSignedInTheDevRealmIsJoinedFromTheRealmList()
    {
        var frontend = await SignedIn();
        // Screen is checked right after the call, with no WaitAsync, and the session from sign-in
        // is kept with its username.
        frontend.PlayDevRealm();
        Assert.Equal(FrontendScreen.Joining, frontend.Screen);
        Assert.Equal(FrontendChoice.DevRealm, frontend.TakeChoice());
        Assert.Equal("ash", frontend.Session!.Username);
    }

    [Fact]
    public async Task ARefusedSignInStaysOnTheLoginScreenWithTheServersReason()
    {
        // Every path answers 401 with a problem body; Error shows its detail, not its title.
        var frontend = Frontend(new Answers(_ => (HttpStatusCode.Unauthorized,
            """{"title":"Sign-in refused","detail":"Wrong username or password.","status":401,"errors":{}}""")));
        frontend.Username = "ash";
        frontend.Password = "wrong";
        frontend.SubmitLogin();
        await frontend.WaitAsync();
        Assert.Equal(FrontendScreen.Login, frontend.Screen);
        Assert.Equal("Wrong username or password.", frontend.Error);
    }

    [Fact]
    public void ARealmWithOtherContentIsRefusedBeforeAnyCall()
    {
        // Incompatibility is checked directly on a realm built here, so no request is sent.
        var frontend = Frontend(new Answers(_ => (HttpStatusCode.OK, "{}")));
        var realm = new Renvevik.Protocol.Platform.RealmSummary("meadow", "Oath Meadow", "pve", "low", "open", 22, "other");
        Assert.NotNull(frontend.Incompatibility(realm));
        // Only a realm with both the controller's content hash and protocol version 22 passes;
        // changing either one gives a reason.
        Assert.Null(frontend.Incompatibility(realm with { ContentHash = "hash" }));
        Assert.NotNull(frontend.Incompatibility(realm with { ContentHash = "hash", ProtocolVersion = 23 }));
    }
}
