/*
 * Immutable response records wrapping realm and character summary lists, with a character cap.
 */
namespace Renvevik.Protocol.Platform;

public sealed record RealmListResponse(IReadOnlyList<RealmSummary> Realms);
public sealed record CharacterListResponse(IReadOnlyList<CharacterSummary> Characters, int MaxCharacters);
