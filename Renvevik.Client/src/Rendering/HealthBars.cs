using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Renvevik.Client.Rendering;

/// <summary>
/// Health bars: a flat bar over each body, turned to face the camera, and the player's own bar
/// along the bottom of the screen.
/// </summary>
public sealed class HealthBars : IDisposable
{
    private const float WorldWidth = 1f;
    private const float WorldHeight = 0.12f;
    private static readonly Vector3 Backing = new(0.08f, 0.08f, 0.08f);

    private readonly Mesh _quad;
    private readonly BasicEffect _screen;

    public HealthBars(GraphicsDevice device)
    {
        // A unit square in the XY plane, centred on the origin.
        _quad = new Mesh(device, new MeshBuilder().AddQuad(new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), Vector3.Backward, Color.White));
        _screen = new BasicEffect(device) { VertexColorEnabled = true };
    }

    /// <summary>The camera's turn without its position: what makes a flat bar face the camera.</summary>
    public static Matrix CameraBasis(Matrix view)
    {
        Matrix basis = Matrix.Invert(view);
        basis.Translation = Vector3.Zero;
        return basis;
    }

    /// <summary>A bar centred on <paramref name="position"/>, filled from the left by <paramref name="fraction"/>.</summary>
    public void DrawWorldBar(GraphicsDevice device, BasicEffect effect, Matrix cameraBasis, Vector3 position, float fraction, Color color)
    {
        Matrix at = cameraBasis * Matrix.CreateTranslation(position);
        DrawBar(device, effect, at, WorldWidth, WorldHeight, 0.03f, 0.002f, fraction, color);
    }

    /// <summary>The player's own bar, low on the left of the screen.</summary>
    public void DrawHud(GraphicsDevice device, float fraction, Color color)
    {
        Viewport viewport = device.Viewport;
        _screen.View = Matrix.Identity;
        _screen.Projection = Matrix.CreateOrthographicOffCenter(0f, viewport.Width, viewport.Height, 0f, -1f, 1f);
        DepthStencilState depth = device.DepthStencilState;
        device.DepthStencilState = DepthStencilState.None;
        DrawBar(device, _screen, Matrix.CreateTranslation(130f, viewport.Height - 30f, 0f), 220f, 16f, 3f, 0f, fraction, color);
        device.DepthStencilState = depth;
    }

    private void DrawBar(GraphicsDevice device, BasicEffect effect, Matrix at, float width, float height, float border,
        float lift, float fraction, Color color)
    {
        float filled = Math.Clamp(fraction, 0f, 1f);
        effect.DiffuseColor = Backing;
        _quad.Draw(device, effect, Matrix.CreateScale(width + border, height + border, 1f) * at);
        if (filled > 0f)
        {
            effect.DiffuseColor = color.ToVector3();
            _quad.Draw(device, effect, Matrix.CreateScale(width * filled, height, 1f)
                * Matrix.CreateTranslation(-width * (1f - filled) / 2f, 0f, lift) * at);
        }
        effect.DiffuseColor = Vector3.One;
    }

    public void Dispose()
    {
        _quad.Dispose();
        _screen.Dispose();
    }
}
