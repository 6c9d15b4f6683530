namespace Renvevik.Protocol.Platform;

/// <summary>
/// Ответ с полным списком реалмов, возвращаемый при запросе GET /realms.
/// </summary>
/// <param name="Realms">Массив активных реалмов, доступных для входа.</param>
public sealed record RealmListResponse(
    RealmSummary[] Realms
);
