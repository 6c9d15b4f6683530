using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Renvevik.Client.Input;

/// <summary>MonoGame-backed input: window key and text events, plus keyboard and mouse state.</summary>
internal sealed class WindowInput : IInputSource
{
    private readonly Game _game;
    public WindowInput(Game game)
    {
        _game = game;
        // Event-driven: the window's key and text events, passed straight on.
        game.Window.KeyDown += (_, e) => KeyDown?.Invoke(e.Key);
        game.Window.KeyUp += (_, e) => KeyUp?.Invoke(e.Key);
        game.Window.TextInput += (_, e) => TextInput?.Invoke(e.Character);
    }
    public event Action<Keys>? KeyDown;
    public event Action<Keys>? KeyUp;
    public event Action<char>? TextInput;
    /// <summary>
    /// Reports whether the game window has focus, so callers can ignore input while it is in the
    /// background.
    /// </summary>
    public bool Active => _game.IsActive;
    /// <summary>
    /// Each read polls a fresh state; read once per frame to get a consistent snapshot.
    /// </summary>
    public KeyboardState Keyboard => Microsoft.Xna.Framework.Input.Keyboard.GetState();
    public MouseState Mouse => Microsoft.Xna.Framework.Input.Mouse.GetState();
}
