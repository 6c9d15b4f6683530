using System;
using System.Collections.Generic;
using System.Numerics;

namespace Renvevik.Sim;

/// <summary>
/// A uniform grid over the ground plane, rebuilt from a population of entities, that answers
/// ground-circle questions without reading every entity.
///
/// A CELL IS A HINT. The test that admits an entity is, exactly, the test a brute-force scan
/// would apply to it: squared ground distance, which does not read height.
/// </summary>
internal sealed class SpatialGrid
{
    public const float CellSize = 16f;
    /// <summary>
    /// On a large map the cells grow so the table never passes 256×256 cells.
    /// </summary>
    private const int MaxCellsAcross = 256;   // a map that sparse gets bigger cells, not a bigger table
    /// <summary>
    /// The extra reach lets the cell range also cover members standing on a cell boundary.
    /// </summary>
    private const float Margin = 1f;          // widens each query's cell range

    private readonly List<Entity> _members = new();
    private Entity[] _items = Array.Empty<Entity>();
    private int[] _cellOf = Array.Empty<int>();
    private int[] _cellStart = Array.Empty<int>();
    private int[] _fill = Array.Empty<int>();

    private float _minX, _minZ;
    private float _cell = CellSize;
    private int _cellsX, _cellsZ;

    /// <summary>Rebuilds the grid from the entities of the given kind.</summary>
    public void Build(IEnumerable<Entity> entities, EntityKind kind)
    {
        _members.Clear();
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        foreach (Entity e in entities)
        {
            if (e.Kind != kind) continue;
            _members.Add(e);
            minX = MathF.Min(minX, e.Position.X); minZ = MathF.Min(minZ, e.Position.Z);
            maxX = MathF.Max(maxX, e.Position.X); maxZ = MathF.Max(maxZ, e.Position.Z);
        }
        int n = _members.Count;
        // With no members, the queries below return at once, because they test for _cellsX == 0.
        if (n == 0) { _cellsX = _cellsZ = 0; return; }

        // The cells are sized by the ground extent, never the Y extent.
        _minX = minX; _minZ = minZ;
        // With a width of 8192, the cell becomes 8192/256 = 32. A 1000-wide map keeps 16-unit
        // cells and 63 cells across.
        _cell = MathF.Max(CellSize, MathF.Max(maxX - minX, maxZ - minZ) / MaxCellsAcross);
        _cellsX = Math.Min(MaxCellsAcross, (int)((maxX - minX) / _cell) + 1);
        _cellsZ = Math.Min(MaxCellsAcross, (int)((maxZ - minZ) / _cell) + 1);
        int cells = _cellsX * _cellsZ;
        if (_cellStart.Length < cells + 1) _cellStart = new int[cells + 1];
        if (_items.Length < n) { _items = new Entity[Math.Max(n * 2, 16)]; _cellOf = new int[_items.Length]; }

        // Counting sort into the buckets — every buffer reused across builds.
        Array.Clear(_cellStart, 0, cells + 1);
        for (int i = 0; i < n; i++)
        {
            // Cells run row by row: z times the width plus x. The clamping keeps the extreme
            // positions inside the table.
            _cellOf[i] = CellZ(_members[i].Position.Z) * _cellsX + CellX(_members[i].Position.X);
            _cellStart[_cellOf[i] + 1]++;
        }
        // After the prefix sum, the members of cell c are the items from _cellStart[c] up to, but
        // not including, _cellStart[c + 1].
        for (int c = 0; c < cells; c++) _cellStart[c + 1] += _cellStart[c];
        if (_fill.Length < cells) _fill = new int[_cellStart.Length];
        Array.Copy(_cellStart, _fill, cells);
        // Members in a cell keep their input order, so query results depend only on the order of
        // the input.
        for (int i = 0; i < n; i++) _items[_fill[_cellOf[i]]++] = _members[i];
    }

    /// <summary>The id of the nearest living member within the radius, the
    /// lower id on ties; 0 when there is none.</summary>
    public int Nearest(Vector3 from, float radius)
    {
        if (_cellsX == 0) return 0;
        float r2 = radius * radius, reach = radius + Margin;

        int x0 = CellX(from.X - reach), x1 = CellX(from.X + reach);
        int z0 = CellZ(from.Z - reach), z1 = CellZ(from.Z + reach);
        int bestId = 0;
        float bestD = 0f;
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                int c = z * _cellsX + x;
                for (int j = _cellStart[c], end = _cellStart[c + 1]; j < end; j++)
                {
                    Entity m = _items[j];
                    if (m.IsDead) continue;
                    float d = Simulation.GroundDistanceSquared(from, m.Position);
                    // A tie in distance goes to the lower id, so the result does not depend on the
                    // order of cells or items.
                    if (d <= r2 && (bestId == 0 || d < bestD || (d == bestD && m.Id < bestId)))
                    { bestId = m.Id; bestD = d; }
                }
            }
        return bestId;
    }

    /// <summary>Appends every living member whose ground distance to <paramref name="from"/> is at most <paramref name="radius"/>.</summary>
    public void Within(Vector3 from, float radius, List<Entity> into)
    {
        if (_cellsX == 0) return;
        float r2 = radius * radius, reach = radius + Margin;
        int x0 = CellX(from.X - reach), x1 = CellX(from.X + reach);
        int z0 = CellZ(from.Z - reach), z1 = CellZ(from.Z + reach);
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                int c = z * _cellsX + x;
                for (int j = _cellStart[c], end = _cellStart[c + 1]; j < end; j++)
                {
                    Entity m = _items[j];
                    if (!m.IsDead && Simulation.GroundDistanceSquared(from, m.Position) <= r2) into.Add(m);
                }
            }
    }

    /// <summary>
    /// Positions outside the built area clamp to the edge cells, so queries outside the map still
    /// scan valid cells.
    /// </summary>
    private int CellX(float x) => Math.Clamp((int)MathF.Floor((x - _minX) / _cell), 0, _cellsX - 1);
    private int CellZ(float z) => Math.Clamp((int)MathF.Floor((z - _minZ) / _cell), 0, _cellsZ - 1);
}
