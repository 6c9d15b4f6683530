using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Renvevik.Client.Input;

/// <summary>The per-frame input a window hands its owner — focus, keyboard, mouse and key and text events —
/// so a caller can be given a scripted source in its place.</summary>
interface IInputSource
{
    /// <summary>Whether this source's window has focus.</summary>
    bool Active { get; }

    /// <summary>This frame's keyboard state.</summary>
    KeyboardState Keyboard { get; }

    /// <summary>This frame's mouse state.</summary>
    MouseState Mouse { get; }

    /// <summary>Raised once per pressed key.</summary>
    event Action<Keys>? KeyDown;

    /// <summary>Raised once per released key.</summary>
    event Action<Keys>? KeyUp;

    /// <summary>Raised once per typed character.</summary>
    event Action<char>? TextInput;
}
