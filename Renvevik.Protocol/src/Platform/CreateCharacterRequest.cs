namespace Renvevik.Protocol.Platform;

/// <summary>
/// Запрос клиента на создание нового персонажа.
/// </summary>
/// <param name="Name">Имя персонажа (3-20 символов A-Z, a-z, пробелы). Должно быть уникальным.</param>
/// <param name="ClassId">Идентификатор класса из таблицы классов ("warrior", "mage", "archer").</param>
/// <param name="Faction">Фракция ("renvevik" — Orden, "dominion" — Horde).</param>
public sealed record CreateCharacterRequest(
    string Name,
    string ClassId,
    string Faction
);
