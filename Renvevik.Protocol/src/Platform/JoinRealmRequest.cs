namespace Renvevik.Protocol.Platform;

/// <summary>
/// Запрос на вход в реалм с конкретным персонажем.
/// </summary>
/// <param name="CharacterId">Уникальный идентификатор персонажа, под которым игрок хочет войти в мир.</param>
public sealed record JoinRealmRequest(
    long CharacterId
);
