using Microsoft.Xna.Framework.Input;

namespace Renvevik.Client.Input;

/// <summary>A key plus its modifiers, as a client-local key map names a spell slot's key.</summary>
internal readonly record struct KeyChord(Keys Key, bool Shift, bool Ctrl = false);
