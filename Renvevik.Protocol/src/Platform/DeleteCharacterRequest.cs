namespace Renvevik.Protocol.Platform;

/// <summary>
/// Запрос на безвозвратное удаление персонажа (DELETE /realms/{id}/characters/{charId}).
/// Требует ввода идентичного имени в поле подтверждения во избежание случайного удаления.
/// </summary>
/// <param name="ConfirmName">Должен точь-в-точь совпадать с фактическим именем персонажа.</param>
public sealed record DeleteCharacterRequest(
    string ConfirmName
);
