using System;

namespace Renvevik.Protocol.Platform;

/// <summary>
/// Описывает базовую информацию о сервере (реалме).
/// </summary>
/// <param name="Id">Уникальный идентификатор реалма (например, pvp-east-01).</param>
/// <param name="Name">Отображаемое имя для игроков.</param>
/// <param name="Type">Тип реалма: "pve" или "pvp".</param>
/// <param name="Population">Описание загруженности: "low", "medium", "high".</param>
/// <param name="Status">Текущее состояние сервера: "online", "maintenance".</param>
/// <param name="ProtocolVersion">Версия протокола, с которой совместим клиент.</param>
/// <param name="ContentHash">SHA-256 хеш контента мира, с которым может работать клиент.</param>
/// <param name="QueueMinutes">Оценочное время в очереди в минутах (может быть null).</param>
public sealed record RealmSummary(
    string Id,
    string Name,
    string Type,
    string Population,
    string Status,
    int ProtocolVersion,
    string ContentHash,
    int? QueueMinutes = null
);
