namespace Renvevik.Protocol.Platform;

/// <summary>What a server says about itself: its kind and its name.</summary>
public sealed record ServerInfoResponse(
    string Kind,
    string Name);
