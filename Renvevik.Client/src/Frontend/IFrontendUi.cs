namespace Renvevik.Client.Frontend;

/// <summary>What the client's front screens need of a UI surface.</summary>
interface IFrontendUi : IDisposable
{
    /// <summary>Draws the surface for this <paramref name="gameTime" />.</summary>
    /// <param name="gameTime">The current frame's timing.</param>
    void Draw(Microsoft.Xna.Framework.GameTime gameTime);
}
