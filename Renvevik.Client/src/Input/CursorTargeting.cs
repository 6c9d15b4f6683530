using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Renvevik.Sim;
using Renvevik.WorldApi;

namespace Renvevik.Client.Input;

/// <summary>
/// What the cursor is on, in a plain 3D game. The client ray-tests the entities it already
/// holds, pure arithmetic, CPU only; the nearest pick names its target to cast at, to attack
/// and to loot.
/// </summary>
internal static class CursorTargeting
{
    /// <summary>The cursor's targeting ray, the ONE unproject: selection, attack and loot use the same ray.</summary>
    public static (System.Numerics.Vector3 Origin, System.Numerics.Vector3 Direction) Ray(
        Viewport viewport, Microsoft.Xna.Framework.Matrix projection, Microsoft.Xna.Framework.Matrix view, int x, int y)
    {
        // Unproject the cursor's pixel at the near and far planes; the direction is far minus near.
        var p0 = viewport.Unproject(new Microsoft.Xna.Framework.Vector3(x, y, 0f), projection, view, Microsoft.Xna.Framework.Matrix.Identity);
        // The direction is not normalized; its length is the near-to-far distance for this pixel.
        var dir = viewport.Unproject(new Microsoft.Xna.Framework.Vector3(x, y, 1f), projection, view, Microsoft.Xna.Framework.Matrix.Identity) - p0;
        return (new System.Numerics.Vector3(p0.X, p0.Y, p0.Z), new System.Numerics.Vector3(dir.X, dir.Y, dir.Z));
    }

    /// <summary>The nearest entity under a ray, or null on a miss, picked by <see cref="EntityPicker" />.</summary>
    public static int? SelectAt((System.Numerics.Vector3 Origin, System.Numerics.Vector3 Direction) ray,
        IReadOnlyList<EntityView> entities, int? localPlayerId)
        => EntityPicker.Pick(ray.Origin, ray.Direction, entities, localPlayerId, PickHalfExtents);

    /// <summary>The half-extents of the pick boxes: one for players (and every non-mob), one for mobs.</summary>
    public static readonly System.Numerics.Vector3 PlayerPickHalf = new(0.5f, 0.95f, 0.5f);
    /// <summary>
    /// Mobs get a lower, wider and deeper box than players: 1.6 by 1.2 by 1.8 against 1.0 by 1.9 by
    /// 1.0.
    /// </summary>
    public static readonly System.Numerics.Vector3 MobPickHalf = new(0.8f, 0.6f, 0.9f);

    /// <summary>The half-extent a pick boxes an entity with: mobs by their size, everything else by a player's.</summary>
    public static System.Numerics.Vector3 PickHalfExtents(EntityView e)
        => e.Kind == EntityKind.Mob ? MobPickHalf : PlayerPickHalf;

    /// <summary>The nearest npc a pick names, or null off it or at another kind.</summary>
    public static int? NpcAt((System.Numerics.Vector3 Origin, System.Numerics.Vector3 Direction) ray,
        IReadOnlyList<EntityView> entities, int? localPlayerId)
    {
        // Only the nearest pick counts: an npc behind another entity is not found, the result is
        // null.
        var id = SelectAt(ray, entities, localPlayerId);
        foreach (var e in entities)
            if (e.Id == id)
                return e.Kind == EntityKind.Npc ? e.Id : null;

        return null;
    }

    /// <summary>The nearest corpse a loot pick names: a dead mob that is lootable for us, else null.</summary>
    public static int? LootAt((System.Numerics.Vector3 Origin, System.Numerics.Vector3 Direction) ray,
        IReadOnlyList<EntityView> entities, int? localPlayerId, IReadOnlyList<int> lootable)
    {
        // A corpse is returned only if the id is also in lootable; a dead mob not in it gives
        // null.
        var id = SelectAt(ray, entities, localPlayerId);
        foreach (var e in entities)
            if (e.Id == id)
                return e.Kind == EntityKind.Mob && e.IsDead && lootable.Contains(e.Id) ? e.Id : null;

        return null;
    }

    /// <summary>A mob or player under the ray this client may attack, or null: without <paramref name="hostile"/>, a living non-companion mob or the living duel opponent; with it, the predicate decides for living mobs and players.</summary>
    public static int? AttackAt(
        (System.Numerics.Vector3 Origin, System.Numerics.Vector3 Direction) ray,
        IReadOnlyList<EntityView> entities,
        int? localPlayerId,
        int? opponent = null,
        System.Func<EntityView, bool>? hostile = null)
    {
        // The nearest entity decides; a hostile one behind a nearer friendly one is not attacked.
        var id = SelectAt(ray, entities, localPlayerId);
        foreach (var e in entities)
        {
            if (e.Id != id) continue;
            // A living mob that is not a companion, or the living player this client is duelling.
            bool strikable =
                (e.Kind == EntityKind.Mob && !e.IsDead && !e.IsCompanion) ||
                (e.Kind == EntityKind.Player && !e.IsDead && e.Id == opponent);
            // When a hostility test is given, it decides for every living mob or player.
            if (hostile is not null && !e.IsDead && (e.Kind == EntityKind.Mob || e.Kind == EntityKind.Player))
                strikable = !e.IsCompanion && hostile(e);
            // With a predicate, a dead entity still falls back to the default rule, which rejects
            // it as dead.
            return strikable ? e.Id : null;
        }

        return null;
    }

    /// <summary>A living player under a ray, the dead not: null off it or unseen.</summary>
    public static int? PlayerAt(
        (System.Numerics.Vector3 Origin, System.Numerics.Vector3 Direction) ray,
        IReadOnlyList<EntityView> entities,
        int? localPlayerId)
    {
        // A miss leaves id null; no entity matches, so the loop ends and null is returned.
        var id = SelectAt(ray, entities, localPlayerId);
        foreach (var e in entities)
            if (e.Id == id)
                return e.Kind == EntityKind.Player && !e.IsDead ? e.Id : null;

        return null;
    }
}
