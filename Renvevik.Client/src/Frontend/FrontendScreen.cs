namespace Renvevik.Client.Frontend;

/// <summary>One pre-world front screen.</summary>
enum FrontendScreen
{
    /// <summary>Sign in before realms are offered.</summary>
    Login,

    /// <summary>Make a new account.</summary>
    CreateAccount,

    /// <summary>The realms the player can choose from.</summary>
    Realms,

    /// <summary>This login's characters on the chosen realm.</summary>
    Characters,

    /// <summary>Fill in a character sheet and create a character.</summary>
    CreateCharacter,

    /// <summary>Delete the focused character.</summary>
    DeleteCharacter,

    /// <summary>Connecting to the selected realm.</summary>
    Joining,

    /// <summary>Waiting in the login queue.</summary>
    LoginQueue,

    /// <summary>Waiting in the realm queue.</summary>
    RealmQueue,
}
