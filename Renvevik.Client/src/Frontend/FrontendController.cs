using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using Renvevik.Protocol.Platform;
using Renvevik.World.Net.Platform;
using Renvevik.WorldApi;

namespace Renvevik.Client.Frontend;

/// <summary>
/// The pre-game flow: login server first, then the chosen realm's character list, then the
/// realm itself.
/// </summary>
/// <remarks>
/// Holds the state the frontend screens draw, and runs the HTTP calls in the background. The
/// game (and Dear ImGui) are single-threaded, so a call never blocks a frame: it runs on a
/// background task, and <see cref="Update"/> (called once a frame, from the main thread) finds
/// out it finished, reads the result there, and stores what to do next.
/// </remarks>
internal sealed class FrontendController
{
    /// <summary>How long a session may have been held before the list of realms is quietly refreshed.</summary>
    public static readonly TimeSpan RealmListRefresh = TimeSpan.FromSeconds(15);

    /// <summary>How long between tries at asking the platform who it is while the title screen waits.</summary>
    public static readonly TimeSpan ServerInfoRetry = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long the client tolerates a login server it can't reach while queued, before it gives
    /// the queue up: the server's own grace for a queued place.
    /// </summary>
    public static readonly TimeSpan QueueReconnectLimit = LoginQueue.Grace;

    private const string SessionEnded = "Your session has ended; please log in again.";

    private const int ClientProtocolVersion = 22;

    /// <summary>What the account form is signing in or creating, kept while the queue holds it.</summary>
    private sealed record QueuedRequest(
        bool IsLogin, string Username, string Email, string Password, string? InviteCode = null);

    private readonly IPlatformClient _platform;
    private readonly ClientPreferences _preferences;
    private readonly string _contentHash;
    private readonly IReadOnlyList<string> _contentNames;

    private Task? _pending;
    private Action? _onDone;
    private TokenResponse? _refreshed;        // set on the HTTP's thread, read on the main thread
    private JoinTicketResponse? _ticket;
    private bool _cameFromRealm;

    // The platform banner on the title screen, asked for until it answers.
    private Task<PlatformResult<ServerInfoResponse>>? _serverInfo;
    private Task<PlatformResult<RealmListResponse>>? _quietRealms;
    private TimeSpan _sinceServerInfo;
    private TimeSpan _sinceRealmList;
    private bool _askedServerInfo;

    // The login queue.
    private QueuedRequest? _queued;
    private Task<PlatformResult<LoginQueueStatus>>? _queuePoll;
    private TimeSpan _sinceQueuePoll;

    // The realm queue: silent polling while a place opens.
    private Task<PlatformResult<RealmQueueStatus>>? _realmPoll;
    private TimeSpan _sinceRealmPoll;
    private CharacterSummary? _queuedCharacter;

    // How long the login server hasn't answered a queue poll under way.
    private TimeSpan _queueUnreachableFor;

    public FrontendController(
        IPlatformClient platform, ClientPreferences preferences, string? devRealmAddress,
        string contentHash = "", IReadOnlyList<string>? contentNames = null,
        bool offlineAvailable = false, IReadOnlyList<ClassChoice>? classes = null,
        IReadOnlyList<FactionChoice>? factions = null)
    {
        // Both lists are read-only after construction. Classes is never empty, so Classes[0] below
        // is always valid.
        OfflineAvailable = offlineAvailable;
        // The test rigs never fetch the server's faction list, so the picker is empty there.
        // The game always passes the fetched list.
        Factions = factions ?? [];
        // The picker draws from what the login server fetched; with nothing given it falls back
        // to a single built-in class.
        Classes = classes is null or { Count: 0 } ? [new ClassChoice("vowblade", "Vowblade", ClassChoice.BlurbOf("vowblade"))] : classes;
        NewCharacterClass = Classes[0].Id;
        OfflineClass = Classes[0].Id;
        _platform = platform;
        _preferences = preferences;
        _contentHash = contentHash;
        _contentNames = contentNames ?? [];
        DevRealmAddress = devRealmAddress;
        Username = preferences.RememberedUsername ?? string.Empty;
        RememberUsername = preferences.RememberedUsername is not null;
    }

    /// <summary>Which screen is showing.</summary>
    public FrontendScreen Screen { get; private set; } = FrontendScreen.Login;

    /// <summary>The login server being talked to. Read-only, used in place-named text.</summary>
    public Uri Server => _platform.BaseAddress;

    /// <summary>
    /// The platform's own name, once <c>/api/server-info</c> has answered; until then the
    /// title screen says it hasn't been reached rather than claiming something it hasn't seen.
    /// </summary>
    public string? ServerName { get; private set; }

    /// <summary>The banner line under the title: the platform's own name once it has answered, the address it's being reached at before that.</summary>
    public string ServerLabel => ServerName is { } name ? $"Server: {name}" : $"Server: not reached yet ({Server.Authority})";

    /// <summary>True when a realm build wired the always-available solo play.</summary>
    public bool OfflineAvailable { get; }

    /// <summary>True when the developer supplied an address for <c>--dev</c> play.</summary>
    public bool DevRealmAvailable => DevRealmAddress is not null;

    /// <summary>The developer's <c>--dev</c> address, when one was supplied.</summary>
    public string? DevRealmAddress { get; }

    /// <summary>What is being connected to right now.</summary>
    public JoinTarget? Joining { get; private set; }

    /// <summary>An in-progress or signed-in account's name.</summary>
    public string Username { get; set; }

    /// <summary>True when the username should be remembered on this machine.</summary>
    public bool RememberUsername { get; set; }

    /// <summary>The selectable classes, in the order the server lists them.</summary>
    public IReadOnlyList<ClassChoice> Classes { get; }

    /// <summary>Which class to aim at in the create-character form. Defaults to the first one listed.</summary>
    public string NewCharacterClass { get; set; }

    /// <summary>
    /// The selectable factions, in the order the server lists them. The picker here draws
    /// straight from this list.
    /// </summary>
    public IReadOnlyList<FactionChoice> Factions { get; }

    /// <summary>The given faction's name, or null when the id isn't one the server listed (a character built against newer content).</summary>
    public string? FactionName(string factionId) =>
        Factions.FirstOrDefault((Func<FactionChoice, bool>)(f => f.Id == factionId))?.Name;

    /// <summary>Which class the offline entry plays. Defaults to the first one listed.</summary>
    public string OfflineClass { get; set; }

    /// <summary>The given class's name, or "?" when the id isn't one the server lists (a character built against newer content).</summary>
    public string ClassName(string classId) =>
        Classes.FirstOrDefault((Func<ClassChoice, bool>)(c => c.Id == classId))?.Name ?? "?";

    /// <summary>A character line for the character list: <c>"Nam - Vowblade, level 1, Lightborn"</c>, with the level and the faction parting joined by ", ".</summary>
    public string CharacterLine(CharacterSummary character)
    {
        ArgumentNullException.ThrowIfNull(character);
        // Level 0 or less shows the bare name, without the class or level.
        var line = character.Level > 0
            ? string.Create(CultureInfo.InvariantCulture,
                $"{character.Name} - {ClassName(character.ClassId)}, level {character.Level}")
            : character.Name;
        return FactionName(character.Faction) is { } faction ? $"{line}, {faction}" : line;
    }

    /// <summary>Where the account stands in the login queue, while it waits.</summary>
    public LoginQueueStatus? QueuePlace { get; private set; }

    /// <summary>True once the waiting screen has stopped hearing from the login server — the queue is held on its own for a while.</summary>
    public bool QueueReconnecting { get; private set; }

    /// <summary>The waiting screen's line: <c>"You're number 5 in line; about 2 minutes wait."</c></summary>
    public string QueueText => QueuePlace is null
        ? string.Empty
        : string.Create(CultureInfo.InvariantCulture,
            $"You're number {QueuePlace.Position + 1:N0} in line; {LoginQueue.DescribeWait(QueuePlace.EstimatedWaitSeconds)}");

    /// <summary>Where the character stands for a place on a full realm.</summary>
    public RealmQueueStatus? RealmQueuePlace { get; private set; }

    /// <summary>The realm queue screen's line: <c>"The Silver Vale is full. You're number 2 in the queue; about 3 minutes wait."</c></summary>
    public string RealmQueueText => RealmQueuePlace is { } place
        ? string.Create(
            CultureInfo.InvariantCulture,
            $"{place.RealmName} is full. You're number {place.Position + 1:N0} in the queue; {RealmQueue.DescribeWait(place.EstimatedWaitSeconds)}.")
        : string.Empty;

    /// <summary>
    /// The other realm queue a join attempt was refused because of (the platform's 409), with
    /// the name to show for it; null once there's nothing to leave.
    /// </summary>
    public (string Id, string Character)? OtherRealmQueue { get; private set; }

    /// <summary>A realm's population line, with the wait parted off when it has a queue: <c>"holding steady (queue about 4 min)"</c>.</summary>
    public static string PopulationText(RealmSummary realm)
    {
        ArgumentNullException.ThrowIfNull(realm);
        var text = RealmPopulation.Display(realm.Population);
        return realm.QueueMinutes is { } minutes ? $"{text} (queue about {minutes} min)" : text;
    }

    /// <summary>True while a call is in flight. The main loop keeps drawing; the screen just refuses input.</summary>
    public bool Busy => _pending is not null;

    /// <summary>What the busy cover says while a call is in flight, or null for a quiet one.</summary>
    public string? BusyText { get; private set; } = string.Empty;

    /// <summary>What to say about the last call that didn't work, or null.</summary>
    public string? Error { get; private set; }

    /// <summary>What to say about the last thing that worked, or null.</summary>
    public string? Info { get; private set; }

    /// <summary>Which characters the server's account page returned, in its order.</summary>
    public IReadOnlyList<CharacterSummary> Characters { get; private set; } = [];

    /// <summary>How many character slots the account is allowed.</summary>
    public int MaxCharacters { get; private set; } = 10;

    /// <summary>The session, once signed in. Null on the title screen.</summary>
    public TokenResponse? Session { get; private set; }

    /// <summary>The realm list, as the login server gave it.</summary>
    public IReadOnlyList<RealmSummary> RealmList { get; private set; } = [];

    /// <summary>The realm being browsed, on the characters, create-character and delete screens.</summary>
    public RealmSummary? SelectedRealm { get; private set; }

    /// <summary>The character highlighted on the character list, or null.</summary>
    public CharacterSummary? SelectedCharacter { get; private set; }

    /// <summary>What the player asked the game loop to do, waiting to be taken.</summary>
    public FrontendChoice Choice { get; private set; }

    /// <summary>The name typed for a new character.</summary>
    public string NewCharacterName { get; set; } = string.Empty;

    /// <summary>The faction to join, as the screen reads it.</summary>
    public string NewCharacterFaction { get; set; } = string.Empty;

    /// <summary>What has been typed on the delete screen to confirm the deletion.</summary>
    public string DeleteConfirmation { get; set; } = string.Empty;

    /// <summary>What the typed character name has yet to meet, checked as it is typed; empty while nothing is typed.</summary>
    public IReadOnlyList<string> NewCharacterNameProblems => NewCharacterName.Length == 0
        ? new List<string>()
        : CharacterRules.CheckName(NewCharacterName, _contentNames);

    /// <summary>True when what's typed on the delete screen confirms deleting the highlighted character.</summary>
    public bool DeleteConfirmed =>
        SelectedCharacter is not null && CharacterRules.ConfirmsDelete(DeleteConfirmation, SelectedCharacter.Name);

    /// <summary>The login password, held as the player typed it.</summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>The chosen email address, held as the player typed it.</summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>The second copy of the password, for the create-account screen.</summary>
    public string RepeatPassword { get; set; } = string.Empty;

    /// <summary>What to show beside each field that has a problem, keyed by field name.</summary>
    public IReadOnlyDictionary<string, string[]> FieldErrors { get; private set; } = new Dictionary<string, string[]>();

    /// <summary>The invite code, when the login server requires one.</summary>
    public string InviteCode { get; set; } = string.Empty;

    /// <summary>Why this client can't play on <paramref name="realm"/>, or null when it can.</summary>
    public string? Incompatibility(RealmSummary realm)
    {
        ArgumentNullException.ThrowIfNull(realm);
        if (realm.ProtocolVersion != ClientProtocolVersion)
        {
            // A realm on a newer protocol than this client asks the player to update. One on an
            // older protocol is called outdated.
            return realm.ProtocolVersion > ClientProtocolVersion
                ? "Update your client to play here."
                : "This realm runs an older version.";
        }

        // An empty content hash means this client has none to compare, and only the protocol check
        // applies.
        return _contentHash.Length > 0 && !string.Equals(realm.ContentHash, _contentHash, StringComparison.Ordinal)
            ? "Different game data (run the same version as the realm)."
            : null;
    }

    // ------------------------------------------------------------- polling

    /// <summary>Call once a frame, from the sole thread that draws: picks up a finished call's result and may start another.</summary>
    public void Update(TimeSpan elapsed)
    {
        _sinceServerInfo += elapsed;
        _sinceRealmList += elapsed;
        _sinceQueuePoll += elapsed;
        _sinceRealmPoll += elapsed;
        UpdateServerInfo();
        UpdateQuietRealmList();
        UpdateLoginQueue(elapsed);
        UpdateRealmQueue();
        Update();
    }

    /// <summary>Picks up a finished call's result, without advancing the clock.</summary>
    public void Update()
    {
        // Copied once so the check and the clear act on the same task even if the callback starts
        // another call.
        var pending = _pending;
        if (pending is not null && pending.IsCompleted)
        {
            _pending = null;
            // The callback is detached before it runs, because it may call Start and set a new
            // _onDone that must not be wiped afterwards.
            var onDone = _onDone;
            _onDone = null;
            // The renewed session is swapped in before the callback runs, so a follow-up call
            // started inside it uses the new token. Exchange clears it so the same renewal is
            // never applied twice.
            var refreshed = Interlocked.Exchange(ref _refreshed, null);
            // A renewal landing after a log-out is dropped; only a held session is replaced, so
            // logging out is never undone.
            if (refreshed is not null && Session is not null)
            {
                Session = refreshed;
            }
            onDone?.Invoke();
        }
    }

    /// <summary>Waits for the calls in flight, one after another, handling each result as it lands.</summary>
    public async Task WaitAsync()
    {
        while (_pending is { } pending)
        {
            await pending.ConfigureAwait(false);
            Update();
        }
    }

    /// <summary>Hands the player's request to the game loop, and forgets it.</summary>
    public FrontendChoice TakeChoice()
    {
        var choice = Choice;
        Choice = FrontendChoice.None;
        return choice;
    }

    /// <summary>Hands the join ticket to the game loop, and forgets it.</summary>
    public JoinTicketResponse? TakeTicket() => Interlocked.Exchange(ref _ticket, null);

    // --------------------------------------------- the platform banner

    /// <summary>
    /// The title screen's banner line: asked for at once, then again every
    /// <see cref="ServerInfoRetry"/> until the platform answers. Nothing waits on it.
    /// </summary>
    private void UpdateServerInfo()
    {
        var pending = _serverInfo;
        if (pending is not null && pending.IsCompleted)
        {
            _serverInfo = null;
            if (pending.IsCompletedSuccessfully && pending.Result is { Ok: true } result)
            {
                ServerName = result.Value.Name;
            }
        }

        if (ServerName is null && _serverInfo is null)
        {
            // Asks at once on the first frame, then again only every ServerInfoRetry, and stops
            // once a name has arrived.
            if (_sinceServerInfo >= ServerInfoRetry || !_askedServerInfo)
            {
                _askedServerInfo = true;
                _sinceServerInfo = TimeSpan.Zero;
                _serverInfo = _platform.GetServerInfoAsync();
            }
        }
    }

    /// <summary>The realm list's every-fifteen-seconds refresh, fetched quietly.</summary>
    private void UpdateQuietRealmList()
    {
        var pending = _quietRealms;
        if (pending is not null && pending.IsCompleted)
        {
            _quietRealms = null;
            // A quiet answer is dropped if the player moved on or a foreground call is running, so
            // it can't overwrite a list that call is loading.
            if (pending.IsCompletedSuccessfully && pending.Result is { Ok: true } result
                && Screen == FrontendScreen.Realms && !Busy)
            {
                RealmList = result.Value.Realms;
            }
        }

        // Only one quiet fetch at a time, and only on the realm list with a session held.
        if (Screen == FrontendScreen.Realms
            && !Busy
            && _quietRealms is null
            && Session is not null
            && _sinceRealmList >= RealmListRefresh)
        {
            _sinceRealmList = TimeSpan.Zero;
            _quietRealms = _platform.GetRealmsAsync(Session.AccessToken);
        }
    }

    #region login queue

    /// <summary>Takes the answers in, and re-asks on the time the last one allowed.</summary>
    private void UpdateLoginQueue(TimeSpan elapsed)
    {
        var pending = _queuePoll;
        if (pending is not null && pending.IsCompleted)
        {
            _queuePoll = null;
            var result = pending.IsCompletedSuccessfully
                ? pending.Result
                : PlatformResult<LoginQueueStatus>.Failure("no answer");
            // A late answer after leaving the queue, or after the request was dropped, changes
            // nothing.
            if (Screen != FrontendScreen.LoginQueue || _queued is null)
            {
                return;
            }

            if (result.Ok)
            {
                QueuePlace = result.Value;
                QueueReconnecting = false;
                _queueUnreachableFor = TimeSpan.Zero;
                if (result.Value.Admitted)
                {
                    // The queue's pass is sent with the stored request, so the server lets this
                    // one through without queueing it again.
                    SendQueued(result.Value.QueueToken);
                }
            }
            else if (result.Status is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                // The server no longer holds this place: back to the form, with why.
                LeaveQueueScreen(result.Error);
            }
            else
            {
                // Any other failure, such as no answer, keeps the place. The waiting screen shows
                // it is reconnecting, and the grace clock starts.
                QueueReconnecting = true;
            }
        }

        if (Screen == FrontendScreen.LoginQueue
            && _queued is not null
            && QueuePlace is not null
            && !Busy)
        {
            if (QueueReconnecting)
            {
                // Only the time spent unreachable counts toward the limit, and a good answer sets
                // it back to zero.
                _queueUnreachableFor += elapsed;
                // Strictly greater, so a gap exactly as long as the server's grace is still
                // tolerated.
                if (_queueUnreachableFor > QueueReconnectLimit)
                {
                    LeaveQueueScreen(
                        "Lost the connection to the login server, and with it your place in the queue. Log in again.");
                    return;
                }
            }

            // At least one second apart even if the server asks for zero or a negative delay, so
            // polling never runs every frame.
            if (_queuePoll is null
                && _sinceQueuePoll >= TimeSpan.FromSeconds(Math.Max(1, QueuePlace.PollAfterSeconds)))
            {
                _sinceQueuePoll = TimeSpan.Zero;
                // Polls with the queue token from the last answer, not from the first one.
                _queuePoll = _platform.GetLoginQueueStatusAsync(QueuePlace.QueueToken);
            }
        }
    }

    #endregion

    #region realm queue

    /// <summary>Takes the realm queue's answers in, and re-asks on the time the last one allowed.</summary>
    private void UpdateRealmQueue()
    {
        var pending = _realmPoll;
        if (pending is not null && pending.IsCompleted)
        {
            _realmPoll = null;
            // Realm polls run outside Start, so the renewal they store is picked up here;
            // otherwise it would wait until some other call finished.
            var refreshed = Interlocked.Exchange(ref _refreshed, null);
            if (refreshed is not null && Session is not null)
            {
                Session = refreshed;
            }

            var result = pending.IsCompletedSuccessfully
                ? pending.Result
                : PlatformResult<RealmQueueStatus>.Failure("no answer");
            // A poll that finishes after the player left the queue screen is ignored, so a late
            // answer can't drag the screen back.
            if (Screen != FrontendScreen.RealmQueue || RealmQueuePlace is null)
            {
                return;
            }

            if (result.Ok && result.Value.Ticket is { } ticket)
            {
                RealmQueuePlace = null;
                // The character was stored when the queue was entered, and RealmQueuePlace is only
                // set on the queue screen after that, so it is not null here.
                StartJoining(ticket, _queuedCharacter!);
            }
            else if (result.Ok)
            {
                RealmQueuePlace = result.Value;
            }
            else if (result.Status == HttpStatusCode.Unauthorized)
            {
                // Any message already showing is kept, with the session-ended line added below it.
                var kept = Error;
                EndSession();
                Error = kept is null ? SessionEnded : kept + "\n" + SessionEnded;
            }
            else if (result.Status is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                // The server no longer holds this place. Back to the list, with why.
                RealmQueuePlace = null;
                Screen = FrontendScreen.Characters;
                Error = result.Error;
            }
            // Anything else keeps the place and the next cycle asks again.
        }

        if (Screen == FrontendScreen.RealmQueue
            && RealmQueuePlace is { } place
            && _realmPoll is null
            && Session is not null
            && _sinceRealmPoll >= TimeSpan.FromSeconds(Math.Max(1, place.PollAfterSeconds)))
        {
            _sinceRealmPoll = TimeSpan.Zero;
            var realmId = place.RealmId;
            // The realm id is copied so the background call doesn't read RealmQueuePlace, which
            // the main thread may clear.
            _realmPoll = CallWithSession(token => _platform.GetRealmQueueAsync(token, realmId));
        }
    }

    /// <summary>The waiting screen's leave button: tells the server, without waiting for its answer.</summary>
    public void LeaveRealmQueue()
    {
        if (Screen != FrontendScreen.RealmQueue
            || RealmQueuePlace is not { } place
            || Session is null)
        {
            return;
        }

        var realmId = place.RealmId;
        // The answer is never awaited. This task's renewal may still set _refreshed, which the
        // next finished call picks up.
        CallWithSession(token => _platform.LeaveRealmQueueAsync(token, realmId));
        RealmQueuePlace = null;
        // Forgets the poll under way, so its answer is never handled even if it lands.
        _realmPoll = null;
        ClearMessages();
        Info = $"You left the queue for {place.RealmName}.";
        Screen = FrontendScreen.Characters;
    }

    /// <summary>The refused-join note's leave button: leaves the other realm's queue, then asks to enter again.</summary>
    public void LeaveOtherRealmQueue()
    {
        // Busy is checked because EnterWorld will be started from the callback, and it would
        // refuse to start over a call in flight.
        if (Busy || !OtherRealmQueue.HasValue || OtherRealmQueue.Value.Id is not { } otherId
            || OtherRealmQueue.Value.Character is not { } otherName)
        {
            return;
        }

        OtherRealmQueue = null;
        ClearMessages();
        StartWithSession<Done>($"Leaving the queue for {otherName}...",
            token => _platform.LeaveRealmQueueAsync(token, otherId),
            _ => EnterWorld());
    }

    /// <summary>
    /// One call with the session's token, and one retry with a renewed session when the first answer
    /// says the token was no good. Returns the first answer if the session can't be renewed.
    /// </summary>
    private Task<PlatformResult<T>> CallWithSession<T>(Func<string, Task<PlatformResult<T>>> call)
        where T : class
    {
        // The session is captured now, on the main thread. The background part must not read
        // Session, which only the main thread writes.
        var session = Session!;
        return Go();

        async Task<PlatformResult<T>> Go()
        {
            var first = await call(session.AccessToken).ConfigureAwait(false);
            if (first.Status != HttpStatusCode.Unauthorized)
            {
                return first;
            }

            // Only one refresh and one retry. If the retry is refused too, that Unauthorized
            // answer goes back to the caller.
            var renewed = await _platform.RefreshAsync(session.RefreshToken).ConfigureAwait(false);
            if (!renewed.Ok)
            {
                // If the renewal fails, the first answer is returned, so the caller sees the
                // original Unauthorized and not the refresh error.
                return first;
            }

            // Written on the background thread and read with Interlocked.Exchange on the main
            // thread, which never touches Session from here.
            Volatile.Write(ref _refreshed, renewed.Value);
            return await call(renewed.Value.AccessToken).ConfigureAwait(false);
        }
    }

    #endregion

    /// <summary>Holds the join ticket and asks the game loop to enter the realm as <paramref name="character"/>.</summary>
    private void StartJoining(JoinTicketResponse ticket, CharacterSummary character)
    {
        _ticket = ticket;
        _cameFromRealm = true;
        Joining = JoinTarget.Realm(ticket.ServerName, character.Name, $"{ticket.Host}:{ticket.Port}");
        Screen = FrontendScreen.Joining;
        Choice = FrontendChoice.JoinRealm;
    }

    /// <summary>Backs the joining screen out.</summary>
    /// <remarks>
    /// The game loop owns the connection task, so this is a request, like <see cref="PlayOffline"/>:
    /// it stashes <see cref="FrontendChoice.CancelJoin"/> for the loop to act on.
    /// </remarks>
    public void CancelJoin()
    {
        if (Screen != FrontendScreen.Joining)
        {
            return;
        }

        Choice = FrontendChoice.CancelJoin;
    }

    #region accounts

    /// <summary>Goes to the create-account form, clearing the passwords.</summary>
    public void ShowCreateAccount()
    {
        if (Busy)
        {
            return;
        }

        ClearMessages();
        Password = string.Empty;
        RepeatPassword = string.Empty;
        Screen = FrontendScreen.CreateAccount;
    }

    /// <summary>Goes back to the login form, clearing the passwords.</summary>
    public void BackToLogin()
    {
        if (Busy)
        {
            return;
        }

        ClearMessages();
        Password = string.Empty;
        RepeatPassword = string.Empty;
        Screen = FrontendScreen.Login;
    }

    /// <summary>
    /// Logs onto the login server with what's in <see cref="Username"/> and <see cref="Password"/>.
    /// </summary>
    public void SubmitLogin()
    {
        if (Busy)
        {
            return;
        }

        ClearMessages();
        // The password is cleared from the form before any check, so it is gone even when the
        // fields are rejected.
        var username = Username.Trim();
        var password = Password;
        Password = string.Empty;

        if (username.Length == 0 || password.Length == 0)
        {
            Error = "Enter your username and password.";
            return;
        }

        // The request keeps the password so the call can be sent again once the queue admits it.
        // It is cleared when the queue ends or an answer comes back.
        _queued = new QueuedRequest(IsLogin: true, username, string.Empty, password);
        SendQueued(null);
    }

    /// <summary>
    /// Registers a new account, using what's in <see cref="Username"/>,
    /// <see cref="Email"/>, <see cref="Password"/> and <see cref="RepeatPassword"/>.
    /// </summary>
    public void SubmitCreateAccount()
    {
        if (Busy)
        {
            return;
        }

        ClearMessages();
        var username = Username.Trim();

        // Every problem at once, not one per press.
        var problems = new Dictionary<string, string[]>
        {
            ["username"] = [.. AccountRules.CheckUsername(username)],
            ["email"] = [.. AccountRules.CheckEmail(Email)],
            ["password"] = [.. AccountRules.CheckPassword(Password, username)],
            ["repeatPassword"] = Password == RepeatPassword ? [] : ["The two passwords are different."],
        };

        // The form only blocks when a field has a problem, and FieldErrors lists only the fields
        // that do.
        if (problems.Values.Any(f => f.Length > 0))
        {
            FieldErrors = problems
                .Where(static f => f.Value.Length > 0)
                .ToDictionary(static f => f.Key, static f => f.Value);
            Error = "Please check the highlighted fields.";
            return;
        }

        var password = Password;
        Password = string.Empty;
        RepeatPassword = string.Empty;

        _queued = new QueuedRequest(IsLogin: false, username, Email.Trim(), password, InviteCode.Trim());
        SendQueued(null);
    }

    /// <summary>The account form's call: straight in or queued, with the queue's pass once admitted.</summary>
    private void SendQueued(string? pass)
    {
        var request = _queued!;
        if (request.IsLogin)
        {
            Start("Logging in...",
                _platform.LoginOrQueueAsync(request.Username, request.Password, pass),
                result => OnLoginAnswer(request, result));
        }
        else
        {
            Start("Creating your account...",
                _platform.RegisterOrQueueAsync(
                    request.Username, request.Email, request.Password, request.InviteCode, pass),
                result => OnRegisterAnswer(request, result));
        }
    }

    private void OnLoginAnswer(QueuedRequest request, PlatformResult<Queueable<TokenResponse>> result)
    {
        // A queued answer keeps the request and skips the clearing below. The request is needed
        // again when the pass comes.
        if (result.Ok && result.Value.Queued is { } place)
        {
            EnterQueue(request, place);
            return;
        }

        _queued = null;
        QueuePlace = null;
        if (!result.Ok)
        {
            Screen = FrontendScreen.Login;
            Error = result.Error;
            return;
        }

        Session = result.Value.Value;
        Username = Session.Username;
        // A null here forgets any username that was remembered before.
        _preferences.SetRememberedUsername(RememberUsername ? Username : null);
        ShowRealms();
    }

    private void OnRegisterAnswer(QueuedRequest request, PlatformResult<Queueable<RegisterResponse>> result)
    {
        if (result.Ok && result.Value.Queued is { } place)
        {
            EnterQueue(request, place);
            return;
        }

        _queued = null;
        QueuePlace = null;
        if (!result.Ok)
        {
            Screen = FrontendScreen.CreateAccount;
            Error = result.Error;
            FieldErrors = result.FieldErrors;
            return;
        }

        // The server doesn't sign new accounts in, so the person goes to the login screen
        // with their name kept, rather than being signed in without knowing.
        Username = result.Value.Value.Username;
        Email = string.Empty;
        Screen = FrontendScreen.Login;
        Info = $"Account '{Username}' created. Log in with your new password.";
    }

    private void EnterQueue(QueuedRequest request, LoginQueueStatus place)
    {
        _queued = request;
        QueuePlace = place;
        QueueReconnecting = false;
        _queueUnreachableFor = TimeSpan.Zero;
        _sinceQueuePoll = TimeSpan.Zero;
        Screen = FrontendScreen.LoginQueue;
    }

    /// <summary>Leaves the login queue early: tells the server, then goes back to the form.</summary>
    /// <remarks>Never waits on the server's answer to the leave.</remarks>
    public void LeaveLoginQueue()
    {
        if (Screen != FrontendScreen.LoginQueue)
        {
            return;
        }

        if (QueuePlace is not null)
        {
            // Not awaited, so leaving the queue never waits on the network.
            _platform.LeaveLoginQueueAsync(QueuePlace.QueueToken);
        }

        LeaveQueueScreen(info: "You left the login queue.");
    }

    /// <summary>Back to the form the queue came from, with what the queue had to say about itself.</summary>
    private void LeaveQueueScreen(string? error = null, string? info = null)
    {
        // Read before _queued is cleared, so the screen goes back to the form the request came
        // from.
        var fromRegister = _queued is { IsLogin: false };
        _queued = null;
        // The poll under way is forgotten; its answer would be ignored anyway, since _queued is
        // now null.
        _queuePoll = null;
        QueuePlace = null;
        QueueReconnecting = false;
        ClearMessages();
        Error = error;
        Info = info;
        Screen = fromRegister ? FrontendScreen.CreateAccount : FrontendScreen.Login;
    }

    /// <summary>Logs out: forgets the session here at once, then tells the server.</summary>
    public void LogOut()
    {
        if (Busy || Session is null)
        {
            return;
        }

        var refreshToken = Session.RefreshToken;
        // The session is forgotten before the server is told, so nothing here can use it after the
        // player logs out, even if the call fails.
        EndSession();
        Start("Logging out...", _platform.LogoutAsync(refreshToken), () => Info = "Logged out.");
    }

    /// <summary>
    /// Ends the session, first giving the server a moment to learn of it. Called once at the very end, so it
    /// waits at most two seconds.
    /// </summary>
    public void Shutdown()
    {
        if (Session is not null)
        {
            var refreshToken = Session.RefreshToken;
            // Cleared first, so a second Shutdown call never logs out twice.
            Session = null;
            // Blocks the calling thread for at most two seconds; a slow or failed logout is
            // abandoned.
            _platform.LogoutAsync(refreshToken).Wait(TimeSpan.FromSeconds(2));
        }
    }

    #endregion

    #region realm list

    /// <summary>Fetches the realm list, then goes to it. The session must already be held.</summary>
    public void ShowRealms()
    {
        ClearMessages();
        Screen = FrontendScreen.Realms;
        SelectedRealm = null;
        SelectedCharacter = null;
        // Does nothing if a call is already in flight or no session is held; the screen still
        // changes.
        RefreshRealms();
    }

    /// <summary>Asks the login server for the realm list again.</summary>
    public void RefreshRealms()
    {
        if (Busy || Session is null)
        {
            return;
        }

        StartWithSession("Loading the realm list...",
            token => _platform.GetRealmsAsync(token), result =>
        {
            if (!result.Ok)
            {
                Error = result.Error;
                return;
            }

            RealmList = result.Value.Realms;
            // A fresh foreground load restarts the quiet refresh's 15-second clock.
            _sinceRealmList = TimeSpan.Zero;
            if (RealmList.Count == 0)
            {
                Info = "No realms are running right now. Start one (deploy/README.md), then Refresh.";
            }
        });
    }

    #endregion

    #region characters

    /// <summary>Enters a realm: loads its character list under this account, then goes to it.</summary>
    public void OpenRealm(RealmSummary realm)
    {
        ArgumentNullException.ThrowIfNull(realm);
        if (Busy || Session is null)
        {
            return;
        }

        ClearMessages();
        // A realm this client can't play on would refuse the character at the world step;
        // saying so now saves the detour.
        var problem = Incompatibility(realm);
        // Checked before the selection changes, so a refused realm leaves the browsing state as it
        // was.
        if (problem is not null)
        {
            Error = $"You can't play on {realm.Name} with this client: {problem}";
            return;
        }

        SelectedRealm = realm;
        SelectedCharacter = null;
        Characters = [];
        Screen = FrontendScreen.Characters;
        RefreshCharacters();
    }

    /// <summary>Fetches the chosen realm's characters again, keeping the highlighted one if it's still there.</summary>
    /// <param name="select">A character id to highlight instead (the one just created).</param>
    public void RefreshCharacters(long? select = null)
    {
        if (Busy || Session is null || SelectedRealm is not { } realm)
        {
            return;
        }

        StartWithSession($"Loading your characters on {realm.Name}...",
            token => _platform.GetCharactersAsync(token, realm.Id), result =>
        {
            if (!result.Ok)
            {
                // Added below any message already showing, such as the "created" or "deleted"
                // note.
                Error = Error is null ? result.Error : $"{Error}\n{result.Error}";
                return;
            }

            Characters = result.Value.Characters;
            MaxCharacters = result.Value.MaxCharacters;
            // A requested id wins over the current highlight. If neither is still listed, the
            // first character is chosen, or none when the list is empty.
            var keep = select ?? SelectedCharacter?.Id;
            SelectedCharacter = Characters.FirstOrDefault(c => c.Id == keep) ?? Characters.FirstOrDefault();
        });
    }

    /// <summary>Highlights a character on the list.</summary>
    public void SelectCharacter(CharacterSummary character)
    {
        if (!Busy)
        {
            SelectedCharacter = character;
        }
    }

    /// <summary>Goes back to the realm list.</summary>
    public void BackToRealms()
    {
        if (!Busy)
        {
            ShowRealms();
        }
    }

    #endregion

    #region creating a character

    /// <summary>Shows the "new adventurer" screen with the name box clear.</summary>
    public void ShowCreateCharacter()
    {
        if (Busy || SelectedRealm is null)
        {
            return;
        }

        ClearMessages();
        NewCharacterName = string.Empty;
        NewCharacterClass = Classes[0].Id;
        NewCharacterFaction = string.Empty;
        Screen = FrontendScreen.CreateCharacter;
    }

    /// <summary>Creates the typed character on the chosen realm.</summary>
    public void SubmitCreateCharacter()
    {
        if (Busy || SelectedRealm is not { } realm)
        {
            return;
        }

        ClearMessages();
        // Checked again on submit, because the live check shows nothing while the box is empty.
        var problems = CharacterRules.CheckName(NewCharacterName, _contentNames);
        if (problems.Count > 0)
        {
            FieldErrors = new Dictionary<string, string[]> { ["name"] = [.. problems] };
            return;
        }

        // The class and faction must be ones the server listed.
        const string ClassProblem = "Choose a class.", FactionProblem = "Choose a faction.";
        if (!Classes.Any(c => c.Id == NewCharacterClass))
        {
            FieldErrors = new Dictionary<string, string[]> { ["classId"] = [ClassProblem] };
            return;
        }

        if (!Factions.Any(f => f.Id == NewCharacterFaction))
        {
            FieldErrors = new Dictionary<string, string[]> { ["faction"] = [FactionProblem] };
            return;
        }

        // The normalized name is sent and shown, which may differ from the typed text.
        var name = CharacterRules.Normalize(NewCharacterName);
        var classId = NewCharacterClass;
        var factionId = NewCharacterFaction;
        StartWithSession($"Creating {name}...",
            token => _platform.CreateCharacterAsync(token, realm.Id, name, classId, factionId), result =>
        {
            if (!result.Ok)
            {
                Error = result.Error;
                FieldErrors = result.FieldErrors;
                return;
            }

            Screen = FrontendScreen.Characters;
            var summary = result.Value;
            var factionName = FactionName(summary.Faction);
            Info = factionName is null
                ? $"{summary.Name} the {ClassName(summary.ClassId)} was created."
                : $"{summary.Name} the {ClassName(summary.ClassId)} of the {factionName} was created.";
            // Runs inside the callback, after _pending has been cleared, so its Busy check passes.
            RefreshCharacters(select: summary.Id);
        });
    }

    #endregion

    #region deleting a character

    /// <summary>Shows the type-the-name confirmation for the highlighted character.</summary>
    public void ShowDeleteCharacter()
    {
        if (Busy || SelectedCharacter is null)
        {
            return;
        }

        ClearMessages();
        DeleteConfirmation = string.Empty;
        Screen = FrontendScreen.DeleteCharacter;
    }

    /// <summary>Deletes the highlighted character for good.</summary>
    public void SubmitDeleteCharacter()
    {
        if (Busy || SelectedRealm is not { } realm || SelectedCharacter is not { } character)
        {
            return;
        }

        ClearMessages();
        if (!DeleteConfirmed)
        {
            FieldErrors = new Dictionary<string, string[]>
            {
                ["confirmName"] = [$"Type {character.Name} to delete it."],
            };
            return;
        }

        // The text is copied, so edits made while the call runs don't change what is sent.
        var typed = DeleteConfirmation;
        StartWithSession<Done>($"Deleting {character.Name}...",
            token => _platform.DeleteCharacterAsync(token, realm.Id, character.Id, typed), result =>
        {
            if (!result.Ok)
            {
                Error = result.Error;
                FieldErrors = result.FieldErrors;
                return;
            }

            DeleteConfirmation = string.Empty;
            SelectedCharacter = null;
            Screen = FrontendScreen.Characters;
            Info = $"{character.Name} was deleted.";
            RefreshCharacters();
        });
    }

    /// <summary>Leaves the delete screen without deleting.</summary>
    public void BackToCharacters()
    {
        if (Busy)
        {
            return;
        }

        ClearMessages();
        DeleteConfirmation = string.Empty;
        Screen = FrontendScreen.Characters;
    }

    /// <summary>Asks the server for a join ticket for the highlighted character.</summary>
    public void EnterWorld()
    {
        if (Busy || SelectedRealm is not { } realm || SelectedCharacter is not { } character)
        {
            return;
        }

        ClearMessages();
        OtherRealmQueue = null;
        StartWithSession($"Asking to enter {realm.Name} as {character.Name}...",
            token => _platform.RequestJoinOrQueueAsync(token, realm.Id, character.Id), result =>
        {
            if (!result.Ok)
            {
                Error = result.Error;
                // Refused because of a queue on another realm: the note names it and offers
                // to leave that queue.
                if (result.Status == HttpStatusCode.Conflict
                    && result.FieldErrors.TryGetValue("otherRealm", out var other)
                    && other is [var otherId, var otherName])
                {
                    OtherRealmQueue = (otherId, otherName);
                }

                return;
            }

            if (result.Value.Queued is { } place)
            {
                // A full realm: the screen waits for a place to open.
                _queuedCharacter = character;
                RealmQueuePlace = place;
                // The first poll waits the full delay the server gave, counted from now.
                _sinceRealmPoll = TimeSpan.Zero;
                Screen = FrontendScreen.RealmQueue;
                return;
            }

            StartJoining(result.Value.Ticket!, character);
        });
    }

    /// <summary>Plays entirely on this machine, with no realm and no account at all.</summary>
    public void PlayOffline()
    {
        // A request: the game loop builds the offline world, so the choice is stashed for it.
        if (Busy || !OfflineAvailable)
        {
            return;
        }

        _cameFromRealm = false;
        Choice = FrontendChoice.PlayOffline;
    }

    /// <summary>Plays on the realm a developer named with <c>--dev</c>.</summary>
    /// <remarks>Like <see cref="PlayOffline"/>, this is a request: the game loop owns the connection task.</remarks>
    public void PlayDevRealm()
    {
        // A session is required even though no token is sent, so HomeScreen can still go back to a
        // signed-in screen after this.
        if (Busy || DevRealmAddress is null || Session is null || Screen == FrontendScreen.Joining)
        {
            return;
        }

        ClearMessages();
        _cameFromRealm = false;
        Joining = JoinTarget.DevRealm(DevRealmAddress);
        Screen = FrontendScreen.Joining;
        Choice = FrontendChoice.DevRealm;
    }

    #endregion

    #region joining, and the end of a session

    /// <summary>The game loop declared the world ready: there's nothing more to ask here.</summary>
    public void JoinSucceeded()
    {
        Joining = null;
        Screen = HomeScreen();
    }

    /// <summary>
    /// The game loop stopped joining. <paramref name="end"/> is null for a cancellation, which
    /// isn't a failure to explain.
    /// </summary>
    public void JoinEnded(ConnectionEnd? end, string? reason)
    {
        var target = Joining;
        Joining = null;
        ClearMessages();
        Screen = HomeScreen();
        // Null is a cancellation. With no target there is nothing to name in a failure message
        // either.
        if (end is not { } failure || target is null)
        {
            Info = "Stopped joining.";
            return;
        }

        Error = DescribeJoinFailure(target, failure, reason);
    }

    /// <summary>Asks the game loop to quit.</summary>
    public void Quit() => Choice = FrontendChoice.Quit;

    /// <summary>
    /// The world ended: back to wherever the play came from. The message, already worded by
    /// <see cref="DescribeDisconnect"/>, says what happened.
    /// </summary>
    public void ReturnFromWorld(string message)
    {
        ClearMessages();
        Joining = null;
        Screen = HomeScreen();
        Error = message;
        // HomeScreen goes to Characters only when the play came from a realm and one is still
        // selected. The list is reloaded then, since the world may have changed it.
        if (Screen == FrontendScreen.Characters)
        {
            RefreshCharacters();
        }
    }

    internal static string DescribeJoinFailure(JoinTarget target, ConnectionEnd end, string? reason) => end switch
    {
        ConnectionEnd.NoAnswer when target.IsDevRealm =>
            $"No realm is running at {target.Address}. Start one in a second window with:\n" +
            "dotnet run --project src/Renvevik.Realm -- --dev",
        ConnectionEnd.NoAnswer =>
            $"Nothing answered at {target.Address}: {target.Name} may have just stopped. Pick a realm again.",
        ConnectionEnd.Refused => $"{Capitalize(target.Name)} refused to let you in: {reason}",
        ConnectionEnd.Lost => $"Lost the connection to {target.Name} while joining. It may have just stopped; try again.",
        _ => reason ?? $"Couldn't join {target.Name}.",
    };

    /// <summary>What to say when a realm you're already inside stops answering.</summary>
    internal static string DescribeDisconnect(ConnectionEnd end, string? reason) => end == ConnectionEnd.Lost
        ? "Lost the connection to the realm: it stopped answering. It may have stopped, or your network dropped."
        : $"Disconnected: {reason ?? "the connection ended."}";

    private static string Capitalize(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>Where to be: the login screen, the realm list or the realm that is open.</summary>
    private FrontendScreen HomeScreen() => Session is null
        ? FrontendScreen.Login
        : _cameFromRealm && SelectedRealm is not null
            ? FrontendScreen.Characters
            : FrontendScreen.Realms;

    /// <summary>Logs out locally: forgets the session and everything fetched under it.</summary>
    private void EndSession()
    {
        Session = null;
        // A ticket the game loop hasn't taken yet is dropped with the session.
        _ticket = null;
        SelectedRealm = null;
        SelectedCharacter = null;
        RealmList = [];
        Characters = [];
        // ClearMessages also wipes Error, so callers read Error before calling this and set it
        // again afterwards.
        ClearMessages();
        Screen = FrontendScreen.Login;
    }
    #endregion

    /// <summary>
    /// Runs a signed-in call in the background, showing <paramref name="busyText"/> meanwhile. If the first answer says the
    /// token was no good, the session is renewed and the call is sent once more before this is ever seen to fail.
    /// </summary>
    private void StartWithSession<T>(string? busyText, Func<string, Task<PlatformResult<T>>> call,
        Action<PlatformResult<T>> onResult)
        where T : class
    {
        var session = Session!;
        // Start is given the task already running. Its callback runs on the main thread, through
        // Update.
        Start(busyText, Go(), result =>
        {
            // An Unauthorized that reaches this point has already had its one retry, so the
            // session is ended here and not by each caller.
            if (result.Status == HttpStatusCode.Unauthorized)
            {
                // Renewed already or not renewable, and refused anyway: the session's over for good.
                var kept = Error;
                EndSession();
                Error = kept is null ? SessionEnded : $"{kept}\n{SessionEnded}";
                return;
            }

            onResult(result);
        });

        async Task<PlatformResult<T>> Go()
        {
            var first = await call(session.AccessToken).ConfigureAwait(false);
            if (first.Status != HttpStatusCode.Unauthorized)
            {
                return first;
            }

            // Renewed here, not through Start: the busy text above already says what's happening,
            // and a second call can't start until this first answer has been handed back anyway.
            var renewed = await _platform.RefreshAsync(session.RefreshToken).ConfigureAwait(false);
            // If the renewal fails, the first Unauthorized answer goes back, and the callback
            // above then ends the session.
            if (!renewed.Ok)
            {
                return first;
            }

            Volatile.Write(ref _refreshed, renewed.Value);
            return await call(renewed.Value.AccessToken).ConfigureAwait(false);
        }
    }

    /// <summary>Runs a platform call in the background, showing <paramref name="busyText"/> meanwhile.</summary>
    private void Start<T>(string? busyText, Task<PlatformResult<T>> call, Action<PlatformResult<T>> onResult)
        where T : class
    {
        BusyText = busyText;
        // Only one call is tracked at a time. Every public entry checks Busy first, because a
        // second Start would replace the first call's callback.
        _pending = call;
        // A faulted task (it never should; the client translates all its failures into a failed result) is reported,
        // not swallowed: an unobserved faulted task is the kind of defect that gets lost.
        _onDone = () => onResult(call.IsCompletedSuccessfully ? call.Result : PlatformResult<T>.Failure("Something went wrong talking to the login server; try again."));
    }

    /// <summary>Runs a call that returns nothing (logging out).</summary>
    private void Start(string? busyText, Task call, Action onDone)
    {
        BusyText = busyText;
        _pending = call;
        _onDone = onDone;
    }

    /// <summary>Forgets any message, and the field errors (the client's own, and the server's, which would be stale after an edit).</summary>
    private void ClearMessages()
    {
        Error = null;
        Info = null;
        // A new empty dictionary is assigned, not the old one cleared, because FieldErrors may be
        // the server's own dictionary.
        FieldErrors = new Dictionary<string, string[]>();
    }
}
