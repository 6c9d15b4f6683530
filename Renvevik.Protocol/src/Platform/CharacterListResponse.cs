namespace Renvevik.Protocol.Platform;

/// <summary>
/// Ответ со списком персонажей, возвращаемый при запросе GET /realms/{id}/characters.
/// </summary>
/// <param name="RealmId">ID реалма, к которому привязан выбор персонажей.</param>
/// <param name="Characters">Массив персонажей, созданных на данном реалме.</param>
/// <param name="MaxCharacters">Максимально допустимое количество персонажей на этом реалме.</param>
public sealed record CharacterListResponse(
    string RealmId,
    CharacterSummary[] Characters,
    int MaxCharacters
);
