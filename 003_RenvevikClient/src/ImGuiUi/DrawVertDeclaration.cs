using Microsoft.Xna.Framework.Graphics;

namespace Renvevik.Client.ImGuiUi;

/// <summary>The vertex layout of the UI's draw vertices, and its size in bytes.</summary>
static class DrawVertDeclaration
{
    /// <summary>
    /// Offsets are byte positions: two floats of position (8 bytes), then a 4-byte packed color at
    /// 8, then two floats of texture coordinate at 12, for a 20-byte stride.
    /// </summary>
    public static readonly VertexDeclaration Declaration = new(
        new VertexElement(0, VertexElementFormat.Vector2, VertexElementUsage.Position, 0),
        new VertexElement(8, VertexElementFormat.Color, VertexElementUsage.Color, 0),
        new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));

    /// <summary>
    /// Taken from the declaration so it stays equal to the stride if the elements change.
    /// </summary>
    public static readonly int Size = Declaration.VertexStride;
}
