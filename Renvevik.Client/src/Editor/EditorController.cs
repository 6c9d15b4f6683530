using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Renvevik.Client.Rendering;
using Renvevik.Content;
using Renvevik.Content.Editing;
using Renvevik.Content.Validation;
using Renvevik.Content.Typed;
using Renvevik.Sim;
using Renvevik.WorldApi;

namespace Renvevik.Client.Editor;

/// <summary>
/// The in-game editor: the fly camera, picking and dragging, the overlays it draws, and the two
/// ways it changes things — dev commands for the world's entities, and the content editor for
/// the zone document.
/// </summary>
internal sealed class EditorController : IDisposable
{
    /// <summary>
    /// Every capability is taken from the one world object and checked here, so a world without any
    /// of them fails at construction rather than on a later key press.
    /// </summary>
    public EditorController(IWorld world, ContentEditSession session)
    {
        _world = world;
        Dev = world as IDevCommands
            ?? throw new ArgumentException("The editor needs a world with dev commands (LocalWorld).", nameof(world));
        Time = world as ITimeControl
            ?? throw new ArgumentException("The editor needs a world with time control (LocalWorld).", nameof(world));
        Inspector = world as IWorldInspector
            ?? throw new ArgumentException("The editor needs a world with an inspector (LocalWorld).", nameof(world));

        IContentReload reload = world as IContentReload
            ?? throw new ArgumentException("The editor needs a world that can hot reload (LocalWorld).",
                nameof(world));
        Content = new ContentEditor(session, reload, AddLog);
        // Start from the world's current reload count, so the first frame does not treat it as a
        // fresh reload and drop the selection.
        _lastReloadCount = reload.ReloadCount;

        // Each default falls back to an empty id when its list is empty; the place and spawn paths
        // check for that and then place nothing.
        SpawnMobId = Inspector.Mobs.Count > 0 ? Inspector.Mobs[0].Id : string.Empty;
        PlacePropId = session.Props.Count > 0 ? session.Props[0].Prop.Id : string.Empty;
        PlaceNpcId = session.Npcs.Count > 0 ? session.Npcs[0].Npc.Id : string.Empty;
    }

    private readonly IWorld _world;
    public IWorld World => _world;

    public FlyCamera Camera { get; } = new();
    public IDevCommands Dev { get; }
    public ITimeControl Time { get; }
    public IWorldInspector Inspector { get; }

    /// <summary>The content you are making, and the only way its files change.</summary>
    public ContentEditor Content { get; }

    public EditorCameraMode Mode { get; private set; } = EditorCameraMode.Fly;
    public EditorSelection Selection { get; private set; } = EditorSelection.None;
    public ClickAction PendingClick { get; private set; } = ClickAction.None;

    /// <summary>The mob the next spawn or spawn-point click places.</summary>
    public string SpawnMobId { get; set; }

    /// <summary>The prop the next place click puts down — the placement takes its own id.</summary>
    public string PlacePropId { get; set; }

    /// <summary>The NPC the next place click puts down — the placement takes its own id.</summary>
    public string PlaceNpcId { get; set; }

    /// <summary>The name the next place click gives its point — what a trigger line names.</summary>
    public string SpiritName { get; set; } = "point";

    private const float LookSpeed = 0.006f;
    private const float SpeedPerNotch = 1.25f;
    private const int MaxLogLines = 60;
    private const int DragThresholdPixels = 4;
    private const float RotateStepDegrees = 15f;
    private const float MinZoneSize = 10f;
    private const float DegreesToRadians = 0.017453292f;

    private readonly List<string> _log = new();
    public IReadOnlyList<string> Log => _log;

    /// <summary>The view the fly camera sees with. Play mode uses the game's own.</summary>
    public Matrix FlyView => Matrix.CreateLookAt(
        ToXna(Camera.Position),
        ToXna(Camera.Position + Camera.Forward),
        Vector3.Up);

    /// <summary>True when a click belongs to the editor rather than the game.</summary>
    public bool OwnsLeftClick => PendingClick != ClickAction.None || Mode == EditorCameraMode.Fly;

    // --- Meshes ---

    private GraphicsDevice? _device;
    private Mesh? _mobMarker;
    private Mesh? _playerMarker;
    private Mesh? _spiritMarker;
    private Mesh? _npcMarker;
    private Mesh? _zoneHandle;
    private Mesh? _selectionRing;
    private Mesh? _homeMarker;
    private Mesh? _edge;

    private static readonly Color MobSpawnColor = new(235, 140, 40);
    private static readonly Color PlayerSpawnColor = new(60, 200, 230);
    private static readonly Color ZoneHandleColor = new(200, 90, 220);
    private static readonly Color SelectionColor = new(250, 230, 60);
    private static readonly Color AggroColor = new(230, 60, 50);
    private static readonly Color LeashColor = new(250, 200, 60);
    private static readonly Color SpiritColor = new(150, 205, 255);
    private static readonly Color NpcColor = new(240, 215, 60);
    private static readonly System.Numerics.Vector3 MarkerHalf = new(0.4f, 1.1f, 0.4f);
    private static readonly System.Numerics.Vector3 HandleHalf = new(0.8f, 2f, 0.8f);

    /// <summary>Meshes that need the graphics device, and can only be made once it exists.</summary>
    public void LoadContent(GraphicsDevice device)
    {
        _device = device;
        _mobMarker = new Mesh(device, Marker(MobSpawnColor));
        _playerMarker = new Mesh(device, Marker(PlayerSpawnColor));
        _spiritMarker = new Mesh(device, Marker(SpiritColor));
        _npcMarker = new Mesh(device, NpcMarker());
        _zoneHandle = new Mesh(device, new MeshBuilder()
            .AddBox(new Vector3(0f, 2f, 0f), new Vector3(0.3f, 4f, 0.3f), new Color(90, 80, 70))
            .AddBox(new Vector3(0f, 3.6f, 0f), new Vector3(1.2f, 0.8f, 1.2f), ZoneHandleColor));
        _selectionRing = new Mesh(device, new MeshBuilder().AddRing(0.9f, 1f, Color.White, 48));
        _homeMarker = new Mesh(device, new MeshBuilder().AddBox(new Vector3(0f, 0.15f, 0f), new Vector3(0.5f, 0.3f, 0.5f), LeashColor));
        _edge = new Mesh(device, new MeshBuilder().AddBox(new Vector3(0.5f, 0.05f, 0f), new Vector3(1f, 0.1f, 1f), Color.White));
    }

    /// <summary>Put the fly camera above a point, looking down at it.</summary>
    public void PlaceCamera(System.Numerics.Vector3 focus)
    {
        Camera.Yaw = 0f;
        Camera.Pitch = -0.9f;
        // Stepping back 60 units along the look direction leaves the focus 60 units ahead of the
        // camera, centred in view.
        Camera.Position = focus - Camera.Forward * 60f;
    }

    /// <summary>Switch cameras, remembering where each was left.</summary>
    public void ToggleMode(System.Numerics.Vector3 playCameraPosition, float playYaw, float playPitch)
    {
        if (Mode == EditorCameraMode.Play)
        {
            Camera.Position = playCameraPosition;
            Camera.Yaw = playYaw;
            // The play camera's pitch is taken with the opposite sign, so the fly camera keeps
            // looking the same way it was.
            Camera.Pitch = -playPitch;
            Mode = EditorCameraMode.Fly;
        }
        else
        {
            // Leaving fly mode keeps the fly camera where it is, so coming back later starts from
            // the game camera, not from here.
            Mode = EditorCameraMode.Play;
        }

        AddLog(Mode == EditorCameraMode.Fly ? "Fly camera." : "Play mode.");
    }

    public void Select(EditorSelection selection) => Selection = selection;

    public void TogglePause() => Time.Paused = !Time.Paused;

    public void StepOneTick() => Time.StepOneTick();

    /// <summary>The selected entity, when the selection is one.</summary>
    public int? SelectedEntityId => Selection.Kind == SelectionKind.Entity ? Selection.Value : null;

    public void KillSelected()
    {
        if (SelectedEntityId is { } id)
        {
            Send(new KillCommand(id));
        }
    }

    public void HealSelected()
    {
        if (SelectedEntityId is { } id)
        {
            Send(new HealCommand(id));
        }
    }

    public void TeleportSelected(GroundPoint to)
    {
        if (SelectedEntityId is { } id)
        {
            Send(new TeleportCommand(id, to));
        }
    }

    public void BeginTeleport()
    {
        // Teleport needs an entity to move, so without one no ground click is armed.
        if (SelectedEntityId is not null)
        {
            PendingClick = ClickAction.Teleport;
        }
    }

    public void BeginSpawn() => PendingClick = ClickAction.SpawnMob;

    public void BeginPlaceSpawn() => PendingClick = ClickAction.PlaceSpawn;

    public void BeginPlaceProp() => PendingClick = ClickAction.PlaceProp;

    public void CancelClick() => PendingClick = ClickAction.None;

    public void SpawnNearSelection()
    {
        if (SelectionPoint() is { } at)
        {
            // Three units along X from the selection, so the new mob does not stand on top of what
            // is selected.
            Send(new SpawnMobCommand(SpawnMobId, new GroundPoint(at.X + 3f, at.Z)));
        }
    }

    public void BeginPlaceSpirit() => PendingClick = ClickAction.PlaceSpirit;

    public void BeginPlaceNpc() => PendingClick = ClickAction.PlaceNpc;

    /// <summary>The character the Character panel works on — you, or the player you selected.</summary>
    public int? LevelTarget
    {
        get
        {
            // Only a selected player is used; a selected mob or nothing falls back to the local
            // player, which may itself be null.
            if (SelectedEntityId is { } id && FindEntity(id) is { Kind: EntityKind.Player })
            {
                return id;
            }

            return _world.LocalPlayerId;
        }
    }

    public void SetLevel(int level)
    {
        if (LevelTarget is { } id)
        {
            Send(new SetLevelCommand(id, level));
        }
    }

    public void GiveXp(int amount)
    {
        if (LevelTarget is { } id)
        {
            Send(new GiveXpCommand(id, amount));
        }
    }

    public void GiveItem(string itemId, int count)
    {
        if (LevelTarget is { } id)
        {
            Send(new GiveItemCommand(id, itemId, count));
        }
    }

    public void GiveMoney(long copper)
    {
        if (LevelTarget is { } id)
        {
            Send(new GiveMoneyCommand(id, copper));
        }
    }

    public void TeachAll()
    {
        if (LevelTarget is { } id)
        {
            Send(new TeachAllCommand(id));
        }
    }

    public void SetFaction(string? factionId)
    {
        if (LevelTarget is { } id)
        {
            Send(new SetFactionCommand(id, factionId));
        }
    }

    /// <summary>PvE or PvP for the whole realm.</summary>
    public void SetRealmType(RealmType realmType) => Send(new SetRealmTypeCommand(realmType));

    /// <summary>Bring a companion to the target.</summary>
    public void SpawnCompanion(string companionId)
    {
        if (LevelTarget is { } id)
        {
            Send(new SpawnCompanionCommand(id, companionId));
        }
    }

    /// <summary>Send the target's companions away.</summary>
    public void DismissCompanions()
    {
        if (LevelTarget is { } id)
        {
            Send(new DismissCompanionsCommand(id));
        }
    }

    /// <summary>There may be no local player at all. Then this does nothing.</summary>
    public void TeleportPlayerToCamera()
    {
        if (_world.LocalPlayerId is { } id)
        {
            Send(new TeleportCommand(id, new GroundPoint(Camera.Position.X, Camera.Position.Z)));
        }
    }

    // --- Deleting and rotating, for every kind the editor places ---

    /// <summary>
    /// Deletes what is selected, and only when it is a placement the document holds. A zone or
    /// entity selection is never deleted (the zone is the document; an entity has nothing to do
    /// with the document at all).
    /// </summary>
    public void DeleteSelected()
    {
        // Only these four kinds are placements; a zone, player spawn or entity selection returns
        // here.
        if (Selection.Kind is not (SelectionKind.SpawnPoint or SelectionKind.Prop or SelectionKind.SpiritPoint or SelectionKind.Npc))
        {
            return;
        }

        // The selection can outlive its placement, for example after an undo, so the id is checked
        // against the document first.
        if (!PlacementExists(Selection.Key))
        {
            return;
        }

        string id = Selection.Key;
        Content.EditZone(z => ZoneEdits.DeletePlacement(z, id), $"delete {id}");
        // The deleted id no longer exists, so the selection is cleared rather than left pointing
        // at nothing.
        Selection = EditorSelection.None;
    }

    /// <summary>
    /// Rotates a prop or an NPC placement the document holds. Anything else is left alone.
    /// </summary>
    public void RotateSelectedProp(float degrees)
    {
        string id = Selection.Key;
        // The angle is written with the invariant culture and no decimals, so the undo label is
        // the same on every machine.
        string what = $"rotate {id} by {degrees.ToString("0", CultureInfo.InvariantCulture)}";
        // Kind and existence are both checked, because a key alone could name a placement of
        // another kind or one already gone.
        if (Selection.Kind == SelectionKind.Prop && ZoneEdits.FindProp(Content.Zone!, id) is not null)
        {
            Content.EditZone(z => ZoneEdits.RotateProp(z, id, degrees), what);
        }
        else if (Selection.Kind == SelectionKind.Npc && ZoneEdits.FindNpc(Content.Zone!, id) is not null)
        {
            Content.EditZone(z => ZoneEdits.RotateNpc(z, id, degrees), what);
        }
    }

    // --- Per frame ---

    /// <summary>Returns true when Escape was used, so the game does not also quit.</summary>
    public bool Update(EditorInput input, Func<System.Numerics.Vector3, System.Numerics.Vector3, (int EntityId, float Distance)?> pickEntity)
    {
        // Results, reloads and the play target are read before input, so keys act on this frame's
        // selection and not a stale one.
        CollectResults();
        FollowReloads();
        FollowTargetInPlayMode();

        bool escapeUsed = false;

        // With Control down the letter keys only run content shortcuts, so Ctrl+S saves without
        // also stepping a tick or pausing.
        if (input.Control)
        {
            ContentShortcuts(input);
        }
        else
        {
            if (input.Pressed(Keys.P))
            {
                TogglePause();
            }

            if (input.Pressed(Keys.N))
            {
                StepOneTick();
            }

            if (input.Pressed(Keys.Delete))
            {
                DeleteSelected();
            }

            if (input.Pressed(Keys.R))
            {
                RotateSelectedProp(input.Shift ? -RotateStepDegrees : RotateStepDegrees);
            }
        }

        // Escape undoes one thing per press, in order: a drag, then a pending click, then the fly
        // selection. It returns true only when it did one.
        if (input.Pressed(Keys.Escape))
        {
            if (_drag is not null)
            {
                // The drag is dropped without a commit, so the document keeps the spot it had
                // before the drag.
                _drag = null;
                escapeUsed = true;
            }
            else if (PendingClick != ClickAction.None)
            {
                CancelClick();
                escapeUsed = true;
            }
            else if (Mode == EditorCameraMode.Fly && Selection.Kind != SelectionKind.None)
            {
                Selection = EditorSelection.None;
                escapeUsed = true;
            }
        }

        // Control also stops the fly keys, since S would otherwise move the camera back while
        // saving.
        if (Mode == EditorCameraMode.Fly && !input.Control)
        {
            FlyCameraControls(input);
        }

        bool leftDown = input.Mouse.LeftButton == ButtonState.Pressed;
        // A press counts only on the frame the button goes down and only when the mouse is free,
        // so holding it does not repeat the action.
        bool leftPressed = input.MouseFree && leftDown && input.PreviousMouse.LeftButton == ButtonState.Released;

        // A pending tool takes the click before picking, so placing never changes the selection by
        // accident.
        if (leftPressed && PendingClick != ClickAction.None)
        {
            ClickGround(input);
        }
        else if (leftPressed && Mode == EditorCameraMode.Fly)
        {
            Pick(input.RayOrigin, input.RayDirection, pickEntity);
            StartDrag(input);
        }

        // Runs every frame, including the one that just started the drag, so a release is seen
        // even when the press came in the same frame.
        UpdateDrag(input, leftDown);

        return escapeUsed;
    }

    // --- Drawing ---

    /// <summary>
    /// The document's props and markers, the zone's handle (and its edges while the zone is
    /// selected or dragged), the selection ring, and a selected mob's aggro and leash ranges.
    /// </summary>
    public void DrawOverlays(BasicEffect effect, PropMeshes propMeshes)
    {
        GraphicsDevice device = _device!;
        ZoneDto zone = Content.Zone!;

        foreach (PropView prop in DocumentProps())
        {
            propMeshes.Draw(device, effect, prop);
        }

        foreach (MobSpawnDto spawn in zone.MobSpawns)
        {
            // Positions go through PointOf so a marker being dragged is drawn at its drag spot,
            // not its committed one.
            GroundPoint spot = PointOf(EditorSelection.Spawn(spawn.Id)) ?? default;
            _mobMarker!.Draw(device, effect, Matrix.CreateTranslation(spot.X, 0f, spot.Z));
        }

        foreach (SpiritPointDto point in zone.SpiritPoints)
        {
            GroundPoint spot = PointOf(EditorSelection.Spirit(point.Id)) ?? default;
            _spiritMarker!.Draw(device, effect, Matrix.CreateTranslation(spot.X, 0f, spot.Z));
        }

        // The NPC list can be null in a document; it is treated as empty.
        foreach (NpcPlacementDto npc in zone.Npcs ?? Array.Empty<NpcPlacementDto>())
        {
            GroundPoint spot = PointOf(EditorSelection.Npc(npc.Id)) ?? default;
            _npcMarker!.Draw(device, effect,
                Matrix.CreateRotationY(npc.RotationDeg * DegreesToRadians) * Matrix.CreateTranslation(spot.X, 0f, spot.Z));
        }

        GroundPoint playerSpawn = PointOf(new EditorSelection(SelectionKind.PlayerSpawn, 0, string.Empty)) ?? default;
        _playerMarker!.Draw(device, effect, Matrix.CreateTranslation(playerSpawn.X, 0f, playerSpawn.Z));

        GroundPoint corner = PointOf(new EditorSelection(SelectionKind.Zone, 0, string.Empty)) ?? default;
        _zoneHandle!.Draw(device, effect, Matrix.CreateTranslation(corner.X, 0f, corner.Z));

        // The edges also show while the zone handle is dragged, even if the selection has since
        // moved elsewhere.
        if (Selection.Kind == SelectionKind.Zone || _drag is { Selection.Kind: SelectionKind.Zone })
        {
            Tinted(effect, ZoneHandleColor, () => DrawZoneEdges(device, effect, corner.X, corner.Z));
        }

        if (SelectionPoint() is { } selected)
        {
            float radius = SelectionRadius();
            Tinted(effect, SelectionColor, () =>
                _selectionRing!.Draw(device, effect, Matrix.CreateScale(radius) * Matrix.CreateTranslation(selected.X, 0.05f, selected.Z)));
        }

        // Ranges are drawn only for a live mob; a dead one, or a selected player, gets none.
        if (SelectedEntityId is { } id
            && Inspector.TryInspect(id, out EntityDetails details)
            && details.Mob is { } mob
            && !details.State.IsDead)
        {
            System.Numerics.Vector3 at = details.State.Position;
            System.Numerics.Vector3 home = details.State.Home;

            // Aggro is centred on where the mob is now, and the leash on its home, which is why
            // they use two positions.
            Tinted(effect, AggroColor, () =>
                Circle(mob.AggroRadius).Draw(device, effect, Matrix.CreateTranslation(at.X, 0.06f, at.Z)));
            Tinted(effect, LeashColor, () =>
                Circle(mob.LeashDistance).Draw(device, effect, Matrix.CreateTranslation(home.X, 0.07f, home.Z)));
            _homeMarker!.Draw(device, effect, Matrix.CreateTranslation(home.X, 0f, home.Z));
        }
    }

    // --- Keys that act on the content, not your session ---

    /// <summary>
    /// Ctrl+Z / Ctrl+Shift+Z / Ctrl+Y / Ctrl+S, only while Control is down — so they never also
    /// pause, step or delete.
    /// </summary>
    private void ContentShortcuts(EditorInput input)
    {
        if (input.Pressed(Keys.Z))
        {
            if (input.Shift)
            {
                Content.Redo();
            }
            else
            {
                Content.Undo();
            }
        }

        if (input.Pressed(Keys.Y))
        {
            Content.Redo();
        }

        if (input.Pressed(Keys.S))
        {
            Content.Save();
        }
    }

    // --- Commands out, results in ---

    private void Send(SimCommand command)
    {
        Dev.Send(command);

        // While paused, commands only queue, so the log says why nothing seems to happen yet.
        if (Time.Paused)
        {
            AddLog("Queued; it runs on the next step (N) or when you resume (P).");
        }
    }

    private void CollectResults()
    {
        foreach (SimCommandResult result in Dev.CommandResults)
        {
            // Spawning us sends a teleport; it says nothing the spawn did not already say.
            if (result.Applied && result.Command is TeleportCommand && result.EntityId == _world.LocalPlayerId && result.Tick == 1)
            {
                continue;
            }

            AddLog(Describe(result));

            // Select what you made.
            if (result.Applied && result.Command is SpawnMobCommand)
            {
                Selection = EditorSelection.Entity(result.EntityId);
            }
        }
    }

    /// <summary>
    /// After a reload the world's entities are new: forget the last target, drop a selected
    /// entity other than you, and cancel a pending teleport.
    /// </summary>
    private void FollowReloads()
    {
        int reloadCount = ((IContentReload)_world).ReloadCount;

        if (reloadCount == _lastReloadCount)
        {
            return;
        }

        _lastReloadCount = reloadCount;
        _lastTargetId = null;

        // Entity ids from before the reload no longer mean the same entity, so only your own
        // player stays selected.
        if (Selection.Kind == SelectionKind.Entity && _world.LocalPlayerId is { } playerId && Selection.Value != playerId)
        {
            Selection = EditorSelection.None;
        }

        // A pending teleport was armed for an entity that may no longer exist.
        if (PendingClick == ClickAction.Teleport)
        {
            PendingClick = ClickAction.None;
        }
    }

    // --- Play mode & targeting ---

    private int? _lastTargetId;
    private int _lastReloadCount;

    /// <summary>In play mode the camera belongs to the game, and so does what is selected.</summary>
    private void FollowTargetInPlayMode()
    {
        int? target = _world.TargetId;

        // The target is adopted only when it changes, so you can still select something else in
        // play mode until the game target moves.
        if (Mode == EditorCameraMode.Play && target != _lastTargetId && target is int id)
        {
            Selection = EditorSelection.Entity(id);
        }

        // Recorded every frame, fly mode too, so switching to play mode does not reselect a target
        // you already left.
        _lastTargetId = target;
    }

    // --- Camera ---

    private void FlyCameraControls(EditorInput input)
    {
        KeyboardState keys = input.Keys;

        // Opposite keys cancel out: W and S together give 0.
        int forward = (keys.IsKeyDown(Keys.W) ? 1 : 0) - (keys.IsKeyDown(Keys.S) ? 1 : 0);
        int strafe = (keys.IsKeyDown(Keys.D) ? 1 : 0) - (keys.IsKeyDown(Keys.A) ? 1 : 0);
        int vertical = (keys.IsKeyDown(Keys.E) ? 1 : 0) - (keys.IsKeyDown(Keys.Q) ? 1 : 0);

        Camera.Fly(forward, strafe, vertical, input.Shift, input.Seconds);

        // Movement still works with the mouse captured by a panel; only looking and scrolling need
        // it free.
        if (!input.MouseFree)
        {
            return;
        }

        // Look: right drag.
        if (input.Mouse.RightButton == ButtonState.Pressed && input.PreviousMouse.RightButton == ButtonState.Pressed)
        {
            Camera.Look(
                input.Mouse.X - input.PreviousMouse.X,
                input.Mouse.Y - input.PreviousMouse.Y,
                LookSpeed);
        }

        int scrollSteps = input.Mouse.ScrollWheelValue - input.PreviousMouse.ScrollWheelValue;
        if (scrollSteps != 0)
        {
            // One wheel notch is 120 units, so each notch multiplies the speed by 1.25; two
            // notches give 1.25 × 1.25 ≈ 1.56.
            Camera.Speed *= MathF.Pow(SpeedPerNotch, scrollSteps / 120f);
        }
    }

    // --- Clicks on the ground ---

    private void ClickGround(EditorInput input)
    {
        // The ground is the y = 0 plane; a ray that misses it, such as one aimed at the sky,
        // places nothing and keeps the tool armed.
        if (GroundRay.Hit(input.RayOrigin, input.RayDirection, 0f) is not { } hit)
        {
            AddLog("Click the ground.");
            return;
        }

        switch (PendingClick)
        {
            case ClickAction.SpawnMob:
                Send(new SpawnMobCommand(SpawnMobId, hit));
                break;
            case ClickAction.Teleport:
                TeleportSelected(hit);
                break;
            case ClickAction.PlaceSpawn:
                PlaceSpawn(hit);
                break;
            case ClickAction.PlaceProp:
                PlaceProp(hit);
                break;
            case ClickAction.PlaceSpirit:
                PlaceSpirit(hit);
                break;
            case ClickAction.PlaceNpc:
                PlaceNpc(hit);
                break;
        }

        // Shift keeps a placing tool for a row of them; otherwise the click goes back to the game.
        PendingClick = input.Shift && PendingClick is ClickAction.PlaceSpawn or ClickAction.PlaceProp or ClickAction.PlaceSpirit or ClickAction.PlaceNpc
            ? PendingClick
            : ClickAction.None;
    }

    #region Placing documents

    // A placement is an edit of the zone document, and the content editor carries it from here:
    // the file, the world, the log and the undo. This only decides where, and what.

    /// <summary>A mob spawn point at the clicked ground.</summary>
    private void PlaceSpawn(GroundPoint point)
    {
        if (string.IsNullOrEmpty(SpawnMobId))
        {
            return;
        }

        (ZoneDto zone, string placementId) = ZoneEdits.AddMobSpawn(Content.Zone!, SpawnMobId, point.X, point.Z);
        // The new zone and id come back together, so the selection below names the placement just
        // made.
        Content.Edit(Content.ZonePath, zone, $"place {placementId}");

        Selection = EditorSelection.Spawn(placementId);
    }

    private void PlaceProp(GroundPoint point)
    {
        if (string.IsNullOrEmpty(PlacePropId))
        {
            return;
        }

        (ZoneDto zone, string placementId) = ZoneEdits.AddProp(Content.Zone!, PlacePropId, point.X, point.Z);
        Content.Edit(Content.ZonePath, zone, $"place {placementId}");

        Selection = EditorSelection.Prop(placementId);
    }

    /// <summary>
    /// A spirit point at the clicked ground, named by <see cref="SpiritName"/>, which must be a
    /// snake_case id so a trigger can name it.
    /// </summary>
    private void PlaceSpirit(GroundPoint point)
    {
        // Surrounding spaces are trimmed before the check, so ' east ' places as 'east'.
        string name = SpiritName.Trim();
        if (!ContentIds.IsSnakeCase(name))
        {
            AddLog($"Not placed: the spirit point name '{name}' must be lowercase words joined by '_', like 'east'.");
            return;
        }

        (ZoneDto zone, string placementId) = ZoneEdits.AddSpiritPoint(Content.Zone!, name, point.X, point.Z);
        Content.Edit(Content.ZonePath, zone, $"place {placementId}");

        Selection = EditorSelection.Spirit(placementId);
    }

    /// <summary>An NPC of the document selected in the Content panel, at the clicked ground.</summary>
    private void PlaceNpc(GroundPoint point)
    {
        if (string.IsNullOrEmpty(PlaceNpcId))
        {
            AddLog("Not placed: make an NPC first (Content > NPCs).");
            return;
        }

        (ZoneDto zone, string placementId) = ZoneEdits.AddNpc(Content.Zone!, PlaceNpcId, point.X, point.Z);
        Content.Edit(Content.ZonePath, zone, $"place {placementId}");

        Selection = EditorSelection.Npc(placementId);
    }

    #endregion

    // --- Picking ---

    private void Pick(System.Numerics.Vector3 origin, System.Numerics.Vector3 direction, Func<System.Numerics.Vector3, System.Numerics.Vector3, (int EntityId, float Distance)?> pickEntity)
    {
        // Rebuilt on every pick, so moved, added or deleted placements are always current.
        CollectPickables();

        EditorSelection? best = null;
        float bestDistance = float.PositiveInfinity;

        // The entity hit sets the distance to beat; a content box wins only when it is strictly
        // nearer.
        if (pickEntity(origin, direction) is { } entity)
        {
            best = EditorSelection.Entity(entity.EntityId);
            bestDistance = entity.Distance;
        }

        foreach ((EditorSelection content, System.Numerics.Vector3 center, System.Numerics.Vector3 half) in _pickables)
        {
            if (GroundRay.PickBox(origin, direction, center, half) is { } d && d < bestDistance)
            {
                best = content;
                bestDistance = d;
            }
        }

        // A click on empty space clears the selection.
        Selection = best ?? EditorSelection.None;
    }

    private readonly List<(EditorSelection Selection, System.Numerics.Vector3 Center, System.Numerics.Vector3 Half)> _pickables = new();

    private void CollectPickables()
    {
        _pickables.Clear();

        ZoneDto zone = Content.Zone!;

        foreach (MobSpawnDto spawn in zone.MobSpawns)
        {
            _pickables.Add((EditorSelection.Spawn(spawn.Id), OnGround(spawn.Position, MarkerHalf.Y), MarkerHalf));
        }

        foreach (PropView prop in DocumentProps())
        {
            // The box the prop LOOKS like at its drawn size, not the universal gizmo box, so a
            // click on a big prop selects the prop rather than what is behind it.
            float half = MathF.Max(prop.Size.X, prop.Size.Z) / 2f;
            var propHalf = new System.Numerics.Vector3(half, prop.Size.Y / 2f, half);
            _pickables.Add((EditorSelection.Prop(prop.Id),
                new System.Numerics.Vector3(prop.Position.X, propHalf.Y, prop.Position.Z), propHalf));
        }

        foreach (SpiritPointDto point in zone.SpiritPoints)
        {
            _pickables.Add((EditorSelection.Spirit(point.Id), OnGround(point.Position, MarkerHalf.Y), MarkerHalf));
        }

        foreach (NpcPlacementDto npc in zone.Npcs ?? Array.Empty<NpcPlacementDto>())
        {
            _pickables.Add((EditorSelection.Npc(npc.Id), OnGround(npc.Position, MarkerHalf.Y), MarkerHalf));
        }

        _pickables.Add((new EditorSelection(SelectionKind.PlayerSpawn, 0, string.Empty),
            OnGround(zone.PlayerSpawn, MarkerHalf.Y), MarkerHalf));

        // The zone handle sits at the far corner (SizeX, SizeZ), which is the point a drag
        // resizes.
        _pickables.Add((new EditorSelection(SelectionKind.Zone, 0, string.Empty),
            new System.Numerics.Vector3(zone.SizeX, HandleHalf.Y, zone.SizeZ), HandleHalf));
    }

    // --- Dragging ---

    private readonly record struct Drag(EditorSelection Selection, int StartX, int StartY, GroundPoint Offset, GroundPoint Current, bool Moving = false);

    private Drag? _drag;

    private void StartDrag(EditorInput input)
    {
        // Any earlier drag is dropped first, so a click that selects nothing draggable never
        // carries one forward.
        _drag = null;

        // Only what has a spot on the ground is dragged: placements, the player spawn and the
        // zone corner. Entities are picked but never dragged.
        if (PointOf(Selection) is not { } point)
        {
            return;
        }

        if (GroundRay.Hit(input.RayOrigin, input.RayDirection, 0f) is not { } ground)
        {
            return;
        }

        // The offset keeps the grab point where it was under the cursor: a spawn at (10, 10)
        // grabbed at (9, 11) stores an offset of (1, -1).
        _drag = new Drag(Selection, input.Mouse.X, input.Mouse.Y,
            new GroundPoint(point.X - ground.X, point.Z - ground.Z), point);
    }

    private void UpdateDrag(EditorInput input, bool down)
    {
        if (_drag is not { } drag)
        {
            return;
        }

        // On release only a drag that really moved is committed; a plain click leaves the document
        // as it is.
        if (!down)
        {
            _drag = null;

            if (drag.Moving)
            {
                CommitDrag(drag);
            }

            return;
        }

        // Up to 4 pixels of movement still counts as a click, so selecting does not nudge a
        // placement.
        bool pastThreshold = Math.Abs(input.Mouse.X - drag.StartX) > DragThresholdPixels
            || Math.Abs(input.Mouse.Y - drag.StartY) > DragThresholdPixels;

        // Once moving it stays moving even back inside the threshold; a frame whose ray misses the
        // ground keeps the last point.
        if ((drag.Moving || pastThreshold) && GroundRay.Hit(input.RayOrigin, input.RayDirection, 0f) is { } ground)
        {
            _drag = drag with
            {
                Moving = true,
                Current = Constrain(drag.Selection.Kind, new GroundPoint(ground.X + drag.Offset.X, ground.Z + drag.Offset.Z)),
            };
        }
    }

    /// <summary>
    /// One drag is one undo step: the command is the move, and not one frame of it.
    /// </summary>
    private void CommitDrag(Drag drag)
    {
        // The spot is written with the invariant culture to one decimal, so the undo label reads
        // the same on every machine.
        GroundPoint to = drag.Current;
        string what = $"{to.X.ToString("0.0", CultureInfo.InvariantCulture)}, {to.Z.ToString("0.0", CultureInfo.InvariantCulture)}";

        switch (drag.Selection.Kind)
        {
            case SelectionKind.SpawnPoint:
            case SelectionKind.Prop:
            case SelectionKind.SpiritPoint:
            case SelectionKind.Npc:
            {
                string id = drag.Selection.Key;
                Content.EditZone(z => ZoneEdits.MovePlacement(z, id, to.X, to.Z), $"move {id} to {what}");
                break;
            }

            case SelectionKind.PlayerSpawn:
                Content.EditZone(z => ZoneEdits.MovePlayerSpawn(z, to.X, to.Z), $"move player spawn to {what}");
                break;

            case SelectionKind.Zone:
                Content.EditZone(z => ZoneEdits.Resize(z, to.X, to.Z), $"resize zone to {what}");
                break;
        }
    }

    /// <summary>A zone is never smaller than the minimum size; anything else stays inside the zone.</summary>
    private GroundPoint Constrain(SelectionKind kind, GroundPoint p)
    {
        if (kind == SelectionKind.Zone)
        {
            // Only a lower bound: a handle dragged to (4, 30) makes a 10 × 30 zone.
            return new GroundPoint(MathF.Max(MinZoneSize, p.X), MathF.Max(MinZoneSize, p.Z));
        }

        ZoneDto zone = Content.Zone!;

        // Clamped to the current zone, so a placement cannot leave it during a drag.
        return new GroundPoint(
            Math.Clamp(p.X, 0f, zone.SizeX),
            Math.Clamp(p.Z, 0f, zone.SizeZ));
    }

    /// <summary>Where a selection is on the ground — its committed spot, or where a drag has it.</summary>
    private GroundPoint? PointOf(EditorSelection selection)
    {
        // A moving drag of this selection overrides the document, so every draw and pick during
        // the drag sees the new spot.
        if (_drag is { Moving: true } drag && drag.Selection == selection)
        {
            return drag.Current;
        }

        ZoneDto zone = Content.Zone!;

        switch (selection.Kind)
        {
            case SelectionKind.SpawnPoint:
                return ZoneEdits.FindSpawn(zone, selection.Key) is { } spawn ? new GroundPoint(spawn.Position.X, spawn.Position.Z) : null;

            case SelectionKind.Prop:
                return ZoneEdits.FindProp(zone, selection.Key) is { } prop ? new GroundPoint(prop.Position.X, prop.Position.Z) : null;

            case SelectionKind.SpiritPoint:
                return ZoneEdits.FindSpiritPoint(zone, selection.Key) is { } point ? new GroundPoint(point.Position.X, point.Position.Z) : null;

            case SelectionKind.Npc:
                return ZoneEdits.FindNpc(zone, selection.Key) is { } npc ? new GroundPoint(npc.Position.X, npc.Position.Z) : null;

            case SelectionKind.PlayerSpawn:
                return new GroundPoint(zone.PlayerSpawn.X, zone.PlayerSpawn.Z);

            case SelectionKind.Zone:
                return new GroundPoint(zone.SizeX, zone.SizeZ);
        }

        return null;
    }

    /// <summary>Where the selection is for something you do to it — a mob moves as you watch it, a document sits where it was clicked.</summary>
    private GroundPoint? SelectionPoint()
    {
        if (Selection.Kind == SelectionKind.Entity)
        {
            return FindEntity(Selection.Value) is { } entity
                ? new GroundPoint(entity.Position.X, entity.Position.Z)
                : null;
        }

        return PointOf(Selection);
    }

    private float SelectionRadius()
    {
        if (Selection.Kind == SelectionKind.Entity)
        {
            return FindEntity(Selection.Value) is { Kind: EntityKind.Mob } ? 1.4f : 1f;
        }

        if (Selection.Kind == SelectionKind.Prop)
        {
            // The ring is the prop's own width, so it shows how big the prop really is.
            foreach (PropView prop in DocumentProps())
            {
                if (prop.Id == Selection.Key)
                {
                    return MathF.Max(1f, MathF.Max(prop.Size.X, prop.Size.Z) / 2f + 0.3f);
                }
            }
        }

        return Selection.Kind == SelectionKind.Zone ? 1.5f : 1f;
    }

    private bool PlacementExists(string id) => ZoneEdits.PlacementIds(Content.Zone!).Contains(id);

    // --- What the panels draw ---

    private readonly List<PropView> _props = new();
    private readonly Dictionary<int, Mesh> _circles = new();

    /// <summary>The document's props as the world's own shapes, so the same draw code covers both.</summary>
    private List<PropView> DocumentProps()
    {
        _props.Clear();

        IReadOnlyList<(string Path, PropDto Document)> props = Content.Session.Props;

        foreach (PropPlacementDto placement in Content.Zone!.Props)
        {
            // A placement whose prop document is missing, has an unknown shape or an unparseable
            // colour is skipped, not drawn and not pickable.
            PropDto? document = props.FirstOrDefault(k => k.Document.Id == placement.Prop).Document;

            if (document is null || ShapeOf(document.Shape) is not { } shape || !PropValidator.TryParseColor(document.Color, out int color))
            {
                continue;
            }

            GroundPoint point = PointOf(EditorSelection.Prop(placement.Id)) ?? default;

            _props.Add(new PropView(
                placement.Id,
                placement.Prop,
                shape,
                new System.Numerics.Vector3(document.Size.X, document.Size.Y, document.Size.Z) * placement.Scale,
                color,
                point,
                placement.RotationDeg * DegreesToRadians,
                PropView.BaseHeight(FlatGround.Zero, point, placement.HeightOffset)));
        }

        return _props;
    }

    private static PropShape? ShapeOf(string shape) => shape switch
    {
        "box" => PropShape.Box,
        "cone" => PropShape.Cone,
        "cylinder" => PropShape.Cylinder,
        "rock" => PropShape.Rock,
        _ => null,
    };

    private EntityView? FindEntity(int id)
    {
        foreach (EntityView entity in _world.Entities)
        {
            if (entity.Id == id)
            {
                return entity;
            }
        }

        return null;
    }

    /// <summary>The zone's four edges, as flat bars on the ground.</summary>
    private void DrawZoneEdges(GraphicsDevice device, BasicEffect effect, float sizeX, float sizeZ)
    {
        // The edge mesh is one unit long from its origin along X, so scaling by the length and
        // turning it by a quarter turn gives each side.
        Matrix Bar(float length, float yaw, float x, float z) =>
            Matrix.CreateScale(length, 1f, 0.4f) * Matrix.CreateRotationY(yaw) * Matrix.CreateTranslation(x, 0.02f, z);

        _edge!.Draw(device, effect, Bar(sizeX, 0f, 0f, 0f));
        _edge.Draw(device, effect, Bar(sizeX, 0f, 0f, sizeZ));
        _edge.Draw(device, effect, Bar(sizeZ, -MathF.PI / 2f, 0f, 0f));
        _edge.Draw(device, effect, Bar(sizeZ, -MathF.PI / 2f, sizeX, 0f));
    }

    /// <summary>Rings are built once per distance, so a slider drag does not make a mesh every frame.</summary>
    private Mesh Circle(float radius)
    {
        // Radii are rounded to a tenth, so 12.34 and 12.31 share key 123 and one mesh of radius
        // 12.3.
        int key = (int)MathF.Round(radius * MinZoneSize);

        if (!_circles.TryGetValue(key, out Mesh? mesh))
        {
            float r = key / MinZoneSize;
            // The ring is at least 0.15 thick and grows with the radius: 12.3 gives 0.1476, so
            // 0.15 is used.
            float thickness = MathF.Max(0.15f, r * 0.012f);

            // The inner radius never goes below zero, so a very small ring becomes a filled disc.
            mesh = new Mesh(_device!, new MeshBuilder().AddRing(MathF.Max(0f, r - thickness), r, Color.White, 96));
            _circles.Add(key, mesh);
        }

        return mesh;
    }

    /// <summary>
    /// Draw with a flat colour: the effect's diffuse colour tints the white mesh, and is reset
    /// to white afterwards.
    /// </summary>
    private static void Tinted(BasicEffect effect, Color color, Action draw)
    {
        effect.DiffuseColor = color.ToVector3();
        draw();
        // Always reset to white, so later untinted meshes keep their own vertex colours.
        effect.DiffuseColor = Vector3.One;
    }

    private static MeshBuilder Marker(Color color) => new MeshBuilder()
        .AddBox(new Vector3(0f, 1f, 0f), new Vector3(0.12f, 2f, 0.12f), new Color(90, 80, 70))
        .AddBox(new Vector3(0.3f, 1.75f, 0f), new Vector3(0.55f, 0.4f, 0.05f), color);

    private static MeshBuilder NpcMarker() => new MeshBuilder()
        .AddBox(new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 1.8f, 0.5f), NpcColor)
        .AddBox(new Vector3(0f, 1.5f, 0.35f), new Vector3(0.2f, 0.2f, 0.3f), new Color(90, 80, 70));

    private static System.Numerics.Vector3 OnGround(GroundPointDto p, float halfHeight) => new(p.X, halfHeight, p.Z);

    private static Vector3 ToXna(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>The entity a spawn point has in the world, if any.</summary>
    public int? EntityOfSpawn(string spawnId)
    {
        foreach (SpawnPointView spawn in Inspector.SpawnPoints)
        {
            if (spawn.Id == spawnId)
            {
                return spawn.EntityId;
            }
        }

        return null;
    }

    public void Dispose()
    {
        _mobMarker?.Dispose();
        _playerMarker?.Dispose();
        _spiritMarker?.Dispose();
        _npcMarker?.Dispose();
        _zoneHandle?.Dispose();
        _selectionRing?.Dispose();
        _homeMarker?.Dispose();
        _edge?.Dispose();

        foreach (Mesh circle in _circles.Values)
        {
            circle.Dispose();
        }
    }

    // --- What gets said in the log ---

    internal static string Describe(SimCommandResult result)
    {
        string what = result.Command switch
        {
            SpawnMobCommand s => $"spawn {s.MobId} at {s.Position.X.ToString("F1", CultureInfo.InvariantCulture)}, {s.Position.Z.ToString("F1", CultureInfo.InvariantCulture)}",
            KillCommand k => $"kill {k.EntityId}",
            HealCommand h => $"heal {h.EntityId}",
            TeleportCommand t => $"teleport {t.EntityId} to {t.Position.X.ToString("F1", CultureInfo.InvariantCulture)}, {t.Position.Z.ToString("F1", CultureInfo.InvariantCulture)}",
            SetLevelCommand l => $"set level of {l.EntityId} to {l.Level}",
            GiveXpCommand g => $"give {g.EntityId} {g.Amount} XP",
            TeachAllCommand a => $"teach {a.EntityId} every rank its level allows",
            SetFactionCommand f => $"put {f.EntityId} in faction {f.FactionId ?? "(none)"}",
            SpawnCompanionCommand c => $"bring {c.CompanionId} to {c.OwnerId}",
            DismissCompanionsCommand c => $"send {c.OwnerId}'s companions away",
            SetRealmTypeCommand r => $"make this a {(r.RealmType == RealmType.PvP ? "PvP" : "PvE")} realm",
            _ => result.Command.GetType().Name,
        };

        if (!result.Applied)
        {
            // Rejected results carry the world's reason, so the log shows why it did not run.
            return $"tick {result.Tick}: {what}: REJECTED: {result.Rejection}";
        }

        return $"tick {result.Tick}: {what}: done{(result.Command is SpawnMobCommand ? $" (entity {result.EntityId})" : string.Empty)}";
    }

    internal void AddLog(string line)
    {
        _log.Add(line);

        // Only the last 60 lines are kept; the oldest goes first.
        if (_log.Count > MaxLogLines)
        {
            _log.RemoveAt(0);
        }
    }
}
