using Microsoft.Xna.Framework;

namespace Renvevik.Client.Rendering;

/// <summary>
/// Collects the triangles of simple shapes, in model space with +Y up, for a <see cref="Mesh"/>.
/// Every Add returns the builder, so shapes chain.
/// </summary>
public sealed class MeshBuilder
{
    public List<VertexPositionNormalColor> Vertices { get; } = new();
    public List<int> Indices { get; } = new();

    /// <summary>A four-cornered face, corners in order around it, all facing <paramref name="normal"/>.</summary>
    public MeshBuilder AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Color color)
    {
        int first = Vertices.Count;
        Vertices.Add(new(a, normal, color));
        Vertices.Add(new(b, normal, color));
        Vertices.Add(new(c, normal, color));
        Vertices.Add(new(d, normal, color));
        Indices.AddRange([first, first + 1, first + 2, first, first + 2, first + 3]);
        return this;
    }

    /// <summary>A box of <paramref name="size"/> centred on <paramref name="center"/>.</summary>
    public MeshBuilder AddBox(Vector3 center, Vector3 size, Color color)
    {
        Vector3 h = size / 2f;
        Vector3 P(float x, float y, float z) => center + new Vector3(x * h.X, y * h.Y, z * h.Z);
        AddQuad(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), Vector3.Up, color);
        AddQuad(P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), P(-1, -1, -1), Vector3.Down, color);
        AddQuad(P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), P(1, -1, 1), Vector3.Backward, color);
        AddQuad(P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), P(-1, -1, -1), Vector3.Forward, color);
        AddQuad(P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), P(1, -1, -1), Vector3.Right, color);
        AddQuad(P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), P(-1, -1, 1), Vector3.Left, color);
        return this;
    }

    /// <summary>
    /// An upright capsule standing on y = 0, <paramref name="height"/> tall: a cylinder with a
    /// half sphere of <paramref name="radius"/> at each end.
    /// </summary>
    public MeshBuilder AddCapsule(float radius, float height, Color color, int segments, int rings)
    {
        // Each profile point is (distance from the axis, height); the ends close on the axis.
        var profile = new List<(float R, float Y)>();
        float bottom = radius, top = MathF.Max(radius, height - radius);
        for (int i = 0; i <= rings; i++)
        {
            float a = -MathHelper.PiOver2 + MathHelper.PiOver2 * i / rings;
            profile.Add((radius * MathF.Cos(a), bottom + radius * MathF.Sin(a)));
        }
        for (int i = 0; i <= rings; i++)
        {
            float a = MathHelper.PiOver2 * i / rings;
            profile.Add((radius * MathF.Cos(a), top + radius * MathF.Sin(a)));
        }
        return AddLathe(profile, color, segments, bottom, top);
    }

    /// <summary>
    /// A cone of <paramref name="radius"/> on y = 0 with its point at y = <paramref name="height"/>;
    /// a negative height points it down.
    /// </summary>
    public MeshBuilder AddCone(float radius, float height, Color color, int segments)
    {
        Vector3 tip = new(0f, height, 0f);
        for (int i = 0; i < segments; i++)
        {
            Vector3 a = Around(radius, i, segments), b = Around(radius, i + 1, segments);
            Vector3 normal = Vector3.Normalize(Vector3.Cross(b - a, tip - a)) * MathF.Sign(height);
            int at = Vertices.Count;
            Vertices.Add(new(a, normal, color));
            Vertices.Add(new(tip, normal, color));
            Vertices.Add(new(b, normal, color));
            Indices.AddRange([at, at + 1, at + 2]);
        }
        return this;
    }

    /// <summary>A flat ring on y = 0 between two radii; an inner radius of 0 makes a disc.</summary>
    public MeshBuilder AddRing(float inner, float outer, Color color, int segments)
    {
        for (int i = 0; i < segments; i++)
        {
            AddQuad(Around(inner, i, segments), Around(outer, i, segments), Around(outer, i + 1, segments),
                Around(inner, i + 1, segments), Vector3.Up, color);
        }
        return this;
    }

    private static Vector3 Around(float radius, int step, int segments)
    {
        float a = MathHelper.TwoPi * step / segments;
        return new Vector3(radius * MathF.Sin(a), 0f, radius * MathF.Cos(a));
    }

    // Turns a profile around the Y axis; each normal points away from the nearest point of the
    // axis between lowY and highY.
    private MeshBuilder AddLathe(List<(float R, float Y)> profile, Color color, int segments, float lowY, float highY)
    {
        int first = Vertices.Count;
        for (int s = 0; s <= segments; s++)
        {
            float a = MathHelper.TwoPi * s / segments;
            var (sin, cos) = MathF.SinCos(a);
            foreach (var (r, y) in profile)
            {
                Vector3 p = new(r * sin, y, r * cos);
                Vector3 n = p - new Vector3(0f, Math.Clamp(y, lowY, highY), 0f);
                Vertices.Add(new(p, n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.Up, color));
            }
        }
        int column = profile.Count;
        for (int s = 0; s < segments; s++)
        {
            for (int i = 0; i < column - 1; i++)
            {
                int a = first + s * column + i, b = a + column;
                Indices.AddRange([a, b, b + 1, a, b + 1, a + 1]);
            }
        }
        return this;
    }
}
