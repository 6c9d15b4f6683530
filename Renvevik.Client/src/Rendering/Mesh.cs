using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Renvevik.Client.Rendering;

/// <summary>A vertex with a position, a normal for the lighting and a colour of its own.</summary>
public struct VertexPositionNormalColor : IVertexType
{
    public Vector3 Position;
    public Vector3 Normal;
    public Color Color;

    public static readonly VertexDeclaration Declaration = new(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
        new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0));

    public VertexPositionNormalColor(Vector3 position, Vector3 normal, Color color)
    {
        Position = position;
        Normal = normal;
        Color = color;
    }

    VertexDeclaration IVertexType.VertexDeclaration => Declaration;
}

/// <summary>
/// A shape on the graphics card: the vertex and index buffers a <see cref="MeshBuilder"/> filled,
/// drawn with the game's <see cref="BasicEffect"/> at a world placement.
/// </summary>
public sealed class Mesh : IDisposable
{
    private readonly VertexBuffer? _vertices;
    private readonly IndexBuffer? _indices;
    private readonly int _triangles;

    public Mesh(GraphicsDevice device, MeshBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        _triangles = builder.Indices.Count / 3;
        // An empty builder makes a mesh that draws nothing.
        if (_triangles == 0) return;
        _vertices = new VertexBuffer(device, VertexPositionNormalColor.Declaration, builder.Vertices.Count, BufferUsage.WriteOnly);
        _vertices.SetData(builder.Vertices.ToArray());
        _indices = new IndexBuffer(device, IndexElementSize.ThirtyTwoBits, builder.Indices.Count, BufferUsage.WriteOnly);
        _indices.SetData(builder.Indices.ToArray());
    }

    /// <summary>Draws the mesh placed by <paramref name="world"/>, with every pass of the effect.</summary>
    public void Draw(GraphicsDevice device, BasicEffect effect, Matrix world)
    {
        if (_vertices is null || _indices is null) return;
        effect.World = world;
        device.SetVertexBuffer(_vertices);
        device.Indices = _indices;
        foreach (EffectPass pass in effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _triangles);
        }
    }

    public void Dispose()
    {
        _vertices?.Dispose();
        _indices?.Dispose();
    }
}
