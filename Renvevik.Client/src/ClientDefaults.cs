namespace Renvevik.Client;

/// <summary>Constant client defaults read before the gameplay systems exist.</summary>
static class ClientDefaults
{
    /// <summary>
    /// The address a client that was given no <c>--api-address</c> uses to reach the website's HTTP API,
    /// as an absolute URI without the API's path prefix.
    /// </summary>
    public const string DefaultApiAddress = "https://game-portal.example/";
}
