using Microsoft.Xna.Framework.Graphics;

namespace Renvevik.Client.ImGuiUi;

/// <summary>The vertex layout of the UI's draw vertices, and its size in bytes.</summary>
static class DrawVertDeclaration
{
    /// <summary>
    /// Offsets are byte positions, in ImGui's own vertex order: two floats of position (8 bytes),
    /// then two floats of texture coordinate at 8, then a 4-byte packed color at 16, for a 20-byte
    /// stride.
    /// </summary>
    public static readonly VertexDeclaration Declaration = new(
        new VertexElement(0, VertexElementFormat.Vector2, VertexElementUsage.Position, 0),
        new VertexElement(8, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
        new VertexElement(16, VertexElementFormat.Color, VertexElementUsage.Color, 0));

    /// <summary>
    /// Taken from the declaration so it stays equal to the stride if the elements change.
    /// </summary>
    public static readonly int Size = Declaration.VertexStride;
}
