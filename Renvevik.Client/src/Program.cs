/*
 * Reads the command-line options, turns away debug-only flags with exit code 2, loads and
 * validates the content folder, and then chooses how the game gets its world. On the login path
 * the frontend opens a world later, through a callback, once the player picks one. With --connect
 * a network world is opened at once, and with --editor a local world is. A crash log surrounds the
 * whole run and records both unhandled exceptions and failures of the game loop. Exit codes are 0
 * for a normal end, 1 for invalid content, 2 for bad arguments and 3 for a crash while running.
 */
using System.Globalization;
using Renvevik.Client;
using Renvevik.Client.Diagnostics;
using Renvevik.Client.Frontend;
using Renvevik.Content;
using Renvevik.Content.Editing;
using Renvevik.Sim;
using Renvevik.Protocol.Platform;
using Renvevik.WorldApi;
using Renvevik.World.Local;
using Renvevik.World.Net;
using Renvevik.World.Net.Platform;

/// <summary>The client entry point: load the content files, then run the game on them.</summary>
internal class Program
{
    /// <summary>
    /// Playing the game: no arguments, signing in at the login server (--api). Against a running
    /// server for development: --connect host:port --name name. The content editor: --editor.
    /// </summary>
    private static int Main(string[] args)
    {
        // An explicit --content wins; otherwise the content root is searched for starting from the
        // executable's folder.
        string contentRoot = Arg(args, "--content") ?? ContentPaths.FindContentRoot(AppContext.BaseDirectory);
        bool editor = args.Contains("--editor");
        var connect = Arg(args, "--connect");
        var name = Arg(args, "--name");
        bool offline = args.Contains("--offline");
        if (offline)
        {
            Console.Error.WriteLine("--offline exists only in debug builds.");
            return 2;
        }
        // Platform login is the default whenever neither --editor nor --connect is given.
        bool platformLogin = !editor && connect == null && !offline;
        string? refused = null;
        // The address is parsed on every run, with a default when --api is absent, but a refusal
        // only stops the program on the login path; refused carries the reason to print.
        Uri? apiAddress = PlatformClient.TryParseApiAddress(Arg(args, "--api") ?? "https://login.example/", out refused);
        if (platformLogin && apiAddress == null)
        {
            Console.Error.WriteLine("--api: " + refused);
            return 2;
        }
        // The dev realm the frontend can join; a local server by default.
        (string Host, int Port)? devRealm = null;
        // The dev realm is parsed even in editor or --connect mode, so a malformed --dev-realm
        // ends with code 2 there too.
        var devRealmText = Arg(args, "--dev-realm") ?? "127.0.0.1:7777";
        devRealm = ParseHostPort(devRealmText);
        if (devRealm == null) { Console.Error.WriteLine("--dev-realm: use host:port, e.g. 127.0.0.1:7777"); return 2; }
        if (connect != null && editor) { Console.Error.WriteLine("The editor works offline only; use --editor or --connect, not both."); return 2; }
        (string Host, int Port)? joinAddress = null;
        if (connect != null)
        {
            joinAddress = ParseHostPort(connect);
            // Both a valid host:port and a non-empty name are required, so the later name! is
            // non-null.
            if (joinAddress == null || string.IsNullOrEmpty(name)) { Console.Error.WriteLine("Online: --connect <host:port> --name <name>, e.g. --connect 127.0.0.1:7777 --name Ash"); return 2; }
        }
        bool devLink = args.Contains("--dev-lag") || args.Contains("--dev-jitter") || args.Contains("--dev-loss");
        var devLogin = Arg(args, "--dev-login");
        string? devCharacter = Arg(args, "--dev-character");
        if (devLogin != null || devCharacter != null)
        {
            Console.Error.WriteLine("--dev-login and --dev-character exist only in debug builds.");
            return 2;
        }
        var autotest = Arg(args, "--autotest");
        string preferencesPath = ClientPreferences.DefaultPath;

        // Arg only finds an exact "--autotest" followed by a value, so the prefix test also
        // catches a bare trailing flag or joined forms such as "--autotest=x".
        if (autotest != null || Enumerable.Any(args, a => a.StartsWith("--autotest", StringComparison.Ordinal)))
        {
            Console.Error.WriteLine("--autotest exists only in debug builds.");
            return 2;
        }

        // The crash log starts first, so the loading below is covered, and every run, so a
        // client that crashes while running is found next time.
        var crashLog = CrashLog.Start(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(preferencesPath))!, "logs"), args);
        try
        {
            // A non-null value means the previous run did not end normally, and the string is
            // shown to the player as the file holding what it was doing.
            string? interrupted = crashLog.PreviousUnexpectedEnd;
            if (interrupted != null)
            {
                Console.Error.WriteLine("Renvevik: the game closed unexpectedly last time. What it was doing is in " + interrupted + "; please send that file to the director.");
            }
            // Non-Exception throw objects are wrapped in an InvalidOperationException carrying
            // their text, so WriteCrash always receives an Exception.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                string logFile = crashLog.WriteCrash(e.ExceptionObject as Exception ?? new InvalidOperationException(e.ExceptionObject?.ToString()));
                Console.Error.WriteLine("Renvevik: CRASH. The error is written to " + logFile + "; please send that file to the director.");
            };
            // Checked inside the try, so the crash log started above is still disposed on this
            // early return.
            if (devLink)
            {
                Console.Error.WriteLine("--dev-lag, --dev-jitter and --dev-loss exist only in debug builds.");
                return 2;
            }

            ContentEditSession? editorContent = null; // offline only; held for the editor's save
            SimContent content;
            try
            {
                // Only ContentValidationException is turned into exit code 1; any other load
                // failure propagates.
                content = SimContentLoader.LoadFromFolder(contentRoot);
                if (editor)
                {
                    // A writable session on the same folder, for the editor.
                    editorContent = ContentEditSession.Open(contentRoot);
                }
            }
            catch (ContentValidationException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            Console.WriteLine($"Renvevik: loaded content from {contentRoot}; zone '{content.Zone.Name}'.");
            // The faction falls back in order: explicit --faction, then "oathbound" if the content
            // has it, then the first faction, then null. For example, factions [a, b] with no
            // "oathbound" give "a".
            string? faction = Arg(args, "--faction") ?? content.FindFaction("oathbound")?.Id
                ?? (content.Factions.Count > 0 ? content.Factions[0].Id : null);
            // An explicit faction that the content lacks is refused with the list of valid ids.
            if (Arg(args, "--faction") is { } requested && content.FindFaction(requested) == null)
            { Console.Error.WriteLine($"There is no faction '{requested}'; use one of: {string.Join(", ", content.Factions.Select(f => f.Id))}."); return 2; }
            string? realmTypeArg = Arg(args, "--realm-type");
            // --realm-type is accepted only without --connect and in editor or offline mode; the
            // message tells a valid type in the wrong mode apart from an invalid value.
            if (realmTypeArg != null && (joinAddress != null || !(editor || offline) || !RealmRules.IsValidType(realmTypeArg)))
            { Console.Error.WriteLine(RealmRules.IsValidType(realmTypeArg) ? "--realm-type is for --offline and --editor (a realm has its own type)." : $"--realm-type must be pve or pvp, not '{realmTypeArg}'."); return 2; }
            // Any value other than "pvp", including no value, gives PvE.
            RealmType realmType = realmTypeArg == "pvp" ? RealmType.PvP : RealmType.PvE;

            int exitCode = 0;
            FrontendController? frontend = null;
            PlatformClient? platform = null;
            Func<FrontendChoice, IWorld?>? openWorld = null;
            IWorld? connectedWorld;
            // On the login path no world exists yet; connectedWorld stays null and the frontend
            // opens worlds through openWorld.
            if (joinAddress == null && !editor)
            {
                connectedWorld = null;
                if (Arg(args, "--api-ca") != null)
                {
                    Console.Error.WriteLine("--api-ca exists only in debug builds.");
                    return 2;
                }
                platform = new PlatformClient(apiAddress!, null);
                string? refusal = null;
                // Computed once and shared by the frontend and every NetWorld.Connect made from
                // the callback.
                string? realmHash = ContentHash.Compute(contentRoot);

                frontend = new FrontendController(platform, new ClientPreferences(preferencesPath), devRealmText, realmHash, content.Mobs.Select(m => m.Name).ToArray(), offlineAvailable: true, ClassChoice.From(content), FactionChoice.From(content));
                // Maps the player's choice to a world: PlayOffline gives a PvE local world with
                // the frontend's offline class, JoinRealm uses the frontend's ticket, and any
                // other choice joins the dev realm.
                openWorld = choice =>
                {
                    if (choice == FrontendChoice.PlayOffline)
                    {
                        Console.WriteLine("Renvevik: playing offline as a " + frontend.ClassName(frontend.OfflineClass) + ".");
                        return new LocalWorld(content, 1, frontend.OfflineClass, faction, RealmType.PvE);
                    }
                    if (choice == FrontendChoice.JoinRealm)
                    {
                        var ticket = frontend.TakeTicket();
                        if (ticket == null)
                        {
                            // No ticket held by the frontend yields no world.
                            return null;
                        }
                        Console.WriteLine($"Renvevik: joining {ticket.ServerName} ({ticket.ServerKind} '{ticket.ServerId}') at {ticket.Host}:{ticket.Port}.");
                        return NetWorld.Connect(content, realmHash!, JoinCredentials.WithTicket(ticket.Ticket), ticket.Host, ticket.Port);
                    }
                    // devRealm cannot be null here, since a failed parse has already returned 2.
                    var (devHost, devPort) = devRealm!.Value;
                    // Without a signed-in session the dev realm is joined as "Player".
                    string devName = frontend.Session?.Username ?? "Player";
                    Console.WriteLine($"Renvevik: joining the dev realm at {devHost}:{devPort} as '{devName}'.");
                    return NetWorld.Connect(content, realmHash!, devName, devHost, devPort);
                };
                Console.WriteLine($"Renvevik: login server {apiAddress}.");
            }
            else
            {
                if (joinAddress is (string h, int p))
                {
                    Console.WriteLine($"Renvevik: connecting to {h}:{p} as '{name}'.");
                    connectedWorld = NetWorld.Connect(content, ContentHash.Compute(contentRoot), JoinCredentials.Dev(name!, faction!), h, p);
                }
                else
                {
                    // --class may be absent, in which case null is passed; realmType comes from
                    // --realm-type.
                    connectedWorld = new LocalWorld(content, 1, Arg(args, "--class"), faction, realmType);
                }
            }

            try
            {
                // The action-bar, option and tracked-quest files all sit beside the preferences
                // file.
                using var game = new RenvevikGame(world: connectedWorld, debugTitle: args.Contains("--debug"), editorSession: editorContent, frontend: frontend, openWorld: openWorld, content: content, barLayouts: new ActionBarLayouts(ActionBarLayouts.NextTo(preferencesPath)), options: new GameOptions(GameOptions.NextTo(preferencesPath)), trackedQuests: new TrackedQuests(TrackedQuests.NextTo(preferencesPath)));
                try
                {
                    game.Run();
                }
                catch (Exception e)
                {
                    // Only exceptions from Run are caught here and turned into exit code 3; an
                    // exception while constructing the game propagates and reaches the
                    // unhandled-exception handler.
                    string log = crashLog!.WriteCrash(e);
                    Console.Error.WriteLine($"Renvevik: CRASH: {e.GetType().Name}: {e.Message}");
                    Console.Error.WriteLine("Renvevik: the error is written to " + log + "; please send that file to the director.");
                    exitCode = 3;
                }
            }
            finally
            {
                (connectedWorld as IDisposable)?.Dispose();
                // The world is disposed before the platform client.
                platform?.Dispose();
                // Only a world held in connectedWorld and implementing IPredictionStats is
                // reported; the invariant culture keeps a dot separator, so 0.125 prints as "0.125
                // m".
                if (connectedWorld is IPredictionStats prediction)
                {
                    Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Renvevik: prediction corrections {prediction.Corrections} (largest {prediction.LargestCorrectionMeters:0.000} m), snaps {prediction.Snaps}."));
                }
            }
            return exitCode;
        }
        finally
        {
            // Runs on every exit after the crash log started, including the early returns inside
            // the try.
            crashLog?.Dispose();
        }
    }

    /// <summary>The value of an option, or null when the option is absent or has no value.</summary>
    internal static string? Arg(string[] args, string option)
    {
        // Only an exact, first occurrence counts; an option given as the last argument, such as
        // ["--name"], yields null.
        int i = Array.IndexOf(args, option);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>A host:port argument; an IP literal or a name; null when the text is not one.</summary>
    internal static (string Host, int Port)? ParseHostPort(string text)
    {
        // LastIndexOf splits at the final colon, so "::1:7777" gives host "::1" and port 7777;
        // colon <= 0 rejects an empty host such as ":7777".
        int colon = text.LastIndexOf(':');
        // NumberStyles.None rejects signs and whitespace, and ports outside 1 to 65535, such as
        // "host:0", return null.
        if (colon <= 0 || !int.TryParse(text[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port is < 1 or > 65535)
        {
            return null;
        }
        return (text[..colon], port);
    }
}
