namespace Renvevik.Client.Frontend;

/// <summary>What the operator chose on the client's front screens before the 3D world opens.</summary>
enum FrontendChoice
{
    /// <summary>Nothing has been chosen yet.</summary>
    None,

    /// <summary>Single-player play against the in-process realm.</summary>
    PlayOffline,

    /// <summary>Play against a development realm.</summary>
    DevRealm,

    /// <summary>Multiplayer: join a realm on a server.</summary>
    JoinRealm,

    /// <summary>The operator asked to leave a realm queue.</summary>
    CancelJoin,

    /// <summary>The operator chose nothing playable.</summary>
    Quit,
}
