using Microsoft.Xna.Framework;

namespace Renvevik.Client.Editor;

/// <summary>What the editor needs of a UI work surface.</summary>
interface IEditorUi : IDisposable
{
    /// <summary>True while the UI surface wants the operator's mouse input, not the editor surface's.</summary>
    bool WantsMouse { get; }

    /// <summary>True while the UI surface wants the operator's keyboard input instead of the editor surface's.</summary>
    bool WantsKeyboard { get; }

    /// <summary>Draws the UI surface for this <paramref name="gameTime" />.</summary>
    /// <param name="gameTime">The current frame's timing.</param>
    void Draw(GameTime gameTime);
}
