/*
 * Bundles one frame of editor input into an immutable value: keyboard and mouse states, the
 * previous mouse state, a key predicate, a ray origin and direction, and elapsed seconds.
 */
using System;
using Microsoft.Xna.Framework.Input;

namespace Renvevik.Client.Editor;

internal readonly record struct EditorInput(
	KeyboardState Keys,
	Func<Keys, bool> Pressed,
	MouseState Mouse,
	MouseState PreviousMouse,
	bool MouseFree,
	System.Numerics.Vector3 RayOrigin,
	System.Numerics.Vector3 RayDirection,
	float Seconds)
{
	/// <summary>
	/// True when either the left or the right Control key is down in Keys; Shift below checks both
	/// Shift keys the same way.
	/// </summary>
	public bool Control => Keys.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl) || Keys.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightControl);
	public bool Shift => Keys.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftShift) || Keys.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightShift);
}
