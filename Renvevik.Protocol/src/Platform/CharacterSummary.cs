using System;

namespace Renvevik.Protocol.Platform;

/// <summary>
/// Краткая информация о персонаже, отдаваемая платформой при выборе персонажей в рамках конкретного реалма.
/// </summary>
/// <param name="Id">Локальный идентификатор персонажа на платформе.</param>
/// <param name="Name">Отображаемое имя.</param>
/// <param name="Faction">Фракция ("renvevik" или "dominion").</param>
/// <param name="CreatedAt">Дата создания персонажа.</param>
/// <param name="LastPlayedAt">Последний сеанс игры (может быть null, если персонаж создан, но не заходил в мир).</param>
/// <param name="ClassId">Выбранный класс.</param>
/// <param name="Level">Текущий уровень.</param>
public sealed record CharacterSummary(
    long Id,
    string Name,
    string Faction,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastPlayedAt,
    string ClassId,
    int Level
);
