/*
 * Builds one white mesh per prop shape up front, then draws a prop by tinting the shared effect
 * with its packed colour, placing the mesh and resetting the tint.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Renvevik.Sim;
using Renvevik.WorldApi;

namespace Renvevik.Client.Rendering;

/// <summary>
/// The zone's props: one white unit mesh per shape, scaled to a prop's size, turned by its yaw,
/// stood at its base height and tinted with its colour.
/// </summary>
public sealed class PropMeshes : IDisposable
{
    private readonly Dictionary<PropShape, Mesh> _shapes;

    public PropMeshes(GraphicsDevice device)
    {
        // Every mesh spans y 0 to 1. With radius 0.5 and height 1 the capsule's halves meet, so
        // Cylinder and Rock are spheres that the scale stretches, and Rock's 7 segments make it
        // faceted.
        _shapes = new()
        {
            [PropShape.Box] = new Mesh(device, new MeshBuilder().AddBox(new Vector3(0f, 0.5f, 0f), Vector3.One, Color.White)),
            [PropShape.Cone] = new Mesh(device, new MeshBuilder().AddCone(0.5f, 1f, Color.White, 24).AddRing(0f, 0.5f, Color.White, 24)),
            [PropShape.Cylinder] = new Mesh(device, new MeshBuilder().AddCapsule(0.5f, 1f, Color.White, 24, 2)),
            [PropShape.Rock] = new Mesh(device, new MeshBuilder().AddCapsule(0.5f, 1f, Color.White, 7, 2)),
        };
    }

    public void Draw(GraphicsDevice device, BasicEffect effect, PropView prop)
    {
        if (!_shapes.TryGetValue(prop.Shape, out Mesh? mesh)) return;
        // ColorRgb packs red, green and blue in one byte each: 0x804020 gives 128, 64, 32.
        effect.DiffuseColor = new Color((prop.ColorRgb >> 16) & 0xFF, (prop.ColorRgb >> 8) & 0xFF, prop.ColorRgb & 0xFF).ToVector3();
        mesh.Draw(device, effect, Matrix.CreateScale(prop.Size.X, prop.Size.Y, prop.Size.Z)
            * Matrix.CreateRotationY(prop.Yaw) * Matrix.CreateTranslation(prop.Position.X, prop.BaseY, prop.Position.Z));
        effect.DiffuseColor = Vector3.One;
    }

    public void Dispose()
    {
        foreach (Mesh mesh in _shapes.Values) mesh.Dispose();
    }
}
