#nullable enable
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvevik.Content.Typed;

namespace Renvevik.Content.Typed;

public sealed record PropDto
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Shape { get; init; }
    public required SizeDto Size { get; init; }
    public required string Color { get; init; }
}

public sealed record ZoneDto
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required float SizeX { get; init; }
    public required float SizeZ { get; init; }
    public required GroundPointDto PlayerSpawn { get; init; }
    public required IReadOnlyList<SpiritPointDto> SpiritPoints { get; init; }
    public required IReadOnlyList<MobSpawnDto> MobSpawns { get; init; }
    public required IReadOnlyList<PropPlacementDto> Props { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IReadOnlyList<NpcPlacementDto> Npcs { get; init; }
}

public sealed record NpcPlacementDto
{
    public required string Id { get; init; }
    public required string Npc { get; init; }
    public required GroundPointDto Position { get; init; }
    public required float RotationDeg { get; init; }
}

public sealed record NpcDto
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Greeting { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Vendor { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string TrainerClass { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string WrongClassLine { get; init; }
}

public sealed record VendorDto
{
    public required string Id { get; init; }
    public required IReadOnlyList<VendorItemDto> Items { get; init; }
}

public sealed record VendorItemDto
{
    public required string Item { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int? Price { get; init; }
}

public sealed record SpiritPointDto
{
    public required string Id { get; init; }
    public required GroundPointDto Position { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Faction { get; init; }
}
