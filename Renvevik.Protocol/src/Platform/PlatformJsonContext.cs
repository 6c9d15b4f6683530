using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvevik.Protocol.Platform;

/// <summary>
/// Source-generated System.Text.Json context for platform-API payloads.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(RegisterResponse))]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(AccountResponse))]
[JsonSerializable(typeof(ProblemResponse))]
[JsonSerializable(typeof(RealmListResponse))]
[JsonSerializable(typeof(CharacterListResponse))]
[JsonSerializable(typeof(CharacterSummary))]
[JsonSerializable(typeof(CreateCharacterRequest))]
[JsonSerializable(typeof(DeleteCharacterRequest))]
[JsonSerializable(typeof(JoinRealmRequest))]
[JsonSerializable(typeof(JoinTicketResponse))]
[JsonSerializable(typeof(RealmHeartbeat))]
[JsonSerializable(typeof(ServerInfoResponse))]
[JsonSerializable(typeof(LoginQueueStatus))]
[JsonSerializable(typeof(LoginQueueRequest))]
[JsonSerializable(typeof(RealmQueueStatus))]
public sealed partial class PlatformJsonContext : JsonSerializerContext;
