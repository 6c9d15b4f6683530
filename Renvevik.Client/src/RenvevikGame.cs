/*
 * Runs the game window in one of two modes: a front end that lets the player pick a world, and a
 * per-frame loop that drives an open world. While no world is open, Update and Draw hand off to
 * the front end, which may return a local world to use at once or a connecting one that is held in
 * _joiningWorld until the server places the local character. With a world open, Update reads
 * keyboard and mouse, lets the editor claim input first, dispatches hotkeys, bar keys and clicks,
 * and sends movement and jump to the world. It then advances the world and refreshes the HUD, hit
 * flashes and camera. Draw renders ground, props, shadows, entities, rings, sparkles and health
 * bars with one shared BasicEffect, then the ImGui HUD and editor. StartWorldView resets all
 * per-world state whenever a world becomes current, and LeaveWorld clears it again so the front
 * end takes over.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Renvevik.Client.Editor;
using Renvevik.Client.Hud;
using Renvevik.Client.ImGuiUi;
using Renvevik.Client.Input;
using Renvevik.Client.Rendering;
using Renvevik.Content.Editing;
using Renvevik.Sim;
using Renvevik.WorldApi;
using Renvevik.World.Net;
using Renvevik.Client.Diagnostics;
using Renvevik.Client.Frontend;
using GameOptions = Renvevik.Client.Frontend.GameOptions;
using NVector2 = System.Numerics.Vector2;
using NVector3 = System.Numerics.Vector3;

namespace Renvevik.Client;

/// <summary>
/// Fields initialised with null! are assigned in LoadContent and must not be used before MonoGame
/// has called it.
/// </summary>
internal sealed class RenvevikGame : Game
{
    /// <summary>
    /// Radians per pixel of right-button drag: a 100 pixel sideways drag turns the camera by 0.8
    /// radians.
    /// </summary>
    private const float MouseTurnSpeed = 0.008f;
    /// <summary>
    /// Distance factor per wheel notch of 120 units: one notch in gives 0.9 times the distance, two
    /// give 0.81, one notch out gives about 1.11 times.
    /// </summary>
    private const float ZoomPerNotch = 0.9f;
    /// <summary>
    /// Side length of one ground tile, and also the spacing of the fence posts in BuildGround.
    /// </summary>
    private const float TileSize = 10f;
    /// <summary>
    /// Smoothing value handed to SmoothFollow.Toward when the camera height chases the player's Y.
    /// </summary>
    private const float CameraHeightSmoothing = 0.2f;
    /// <summary>
    /// Seconds a hit tint stays on an entity before UpdateFlashes drops it.
    /// </summary>
    private const float HitFlashSeconds = 0.15f;
    private const float EvadeFlashSeconds = 0.3f;

    private readonly GraphicsDeviceManager _graphics;
    /// <summary>
    /// Null while the front end is showing; the World property throws if it is read in that state.
    /// </summary>
    private IWorld? _currentWorld;
    /// <summary>
    /// A connecting world kept apart from _currentWorld so nothing draws it until UpdateJoining
    /// sees the local character arrive.
    /// </summary>
    private IWorld? _joiningWorld;
    private IInputSource _input;
    private BasicEffect _effect = null!;
    /// <summary>
    /// Built per zone by RebuildGroundIfZoneChanged and disposed when the zone object changes.
    /// </summary>
    private Mesh? _ground;
    private Mesh _player = null!;
    private Mesh _otherPlayer = null!;
    private Mesh _npc = null!;
    /// <summary>
    /// Connection text appended to the debug title; cleared for each new world view.
    /// </summary>
    private string? _connectionTitle;
    /// <summary>
    /// Makes the disconnect line reach the console once per world view; StartWorldView resets it.
    /// </summary>
    private bool _reportedDisconnect;
    private Mesh _mob = null!;
    private Mesh _companion = null!;
    private Mesh _ring = null!;
    private Mesh _sparkle = null!;
    private Mesh _shadow = null!;
    private HealthBars _healthBars = null!;
    private PropMeshes _props = null!;
    private Mesh _spiritPillar = null!;
    private Mesh _duelFlag = null!;
    private readonly ActionBarLayouts? _barLayouts;
    private readonly TrackedQuests? _trackedQuests;
    private readonly GameOptions? _options;
    private ImGuiHudUi? _hudUi;
    /// <summary>
    /// Zone the current ground mesh was built from, compared by reference only.
    /// </summary>
    private ZoneView? _groundZone;
    private readonly bool _debugTitle;
    private readonly FrontendController? _frontend;
    private readonly Func<FrontendChoice, IWorld?>? _openWorld;
    private IFrontendUi? _frontendUi;
    private readonly EditorController? _editor;
    private IEditorUi? _editorUi;
    /// <summary>
    /// Previous keyboard and mouse states for edge detection; both Update and UpdateFrontend
    /// refresh them so a mode switch never sees a stale press.
    /// </summary>
    private KeyboardState _previousKeys;
    private MouseState _previousMouse;
    /// <summary>
    /// Facing angle sent to the world with each move intent, advanced by PlayerFacing.Next.
    /// </summary>
    private float _facing;
    /// <summary>
    /// Smoothed Y the follow camera aims at, so jumps and slopes do not jerk the view.
    /// </summary>
    private float _cameraHeight;
    /// <summary>
    /// Time and frame count gathered since the debug title was last rewritten.
    /// </summary>
    private TimeSpan _titleRefresh;
    private int _framesSinceTitle;
    /// <summary>
    /// Jump count and highest Y since the last jump, shown only in the debug title.
    /// </summary>
    private int _debugJumps;
    private float _debugApex;
    private readonly FollowCamera _camera = new();
    private readonly KeyPresses<Keys> _keyPresses = new();
    /// <summary>
    /// Active tint per entity id; _flashIds is a scratch copy of the keys so entries can be changed
    /// while they are walked.
    /// </summary>
    private readonly Dictionary<int, Flash> _flashes = new();
    private readonly List<int> _flashIds = new();
    private readonly ModelYaw _modelYaw = new();
    private readonly HudController _hud = new();
    private readonly ClickOrDrag _rightClick = new();
    private readonly AttackerTracker _attackers = new();
    /// <summary>
    /// Last screen description sent to the crash log, so the same one is not noted every frame.
    /// </summary>
    private string _noted = string.Empty;

    // The headings below are here for navigation and orientation. When adding new methods,
    // place them *after* the appropriate heading. Don't bunch things up by category unless
    // it's something that needs to be a certain order

    // These refer to initialization of the game
    #region Initialization

    public RenvevikGame(
        IWorld? world,
        bool debugTitle,
        ContentEditSession? editorSession = null,
        FrontendController? frontend = null,
        Func<FrontendChoice, IWorld?>? openWorld = null,
        SimContent? content = null,
        ActionBarLayouts? barLayouts = null,
        GameOptions? options = null,
        TrackedQuests? trackedQuests = null)
    {
        _trackedQuests = trackedQuests;
        _options = options;
        // Without options, auto-target-next defaults to on and auto-loot to off; the same defaults
        // are used later to decide whether a change needs saving.
        _hud.AutoTargetNext = options?.AutoTargetNext ?? true;
        _hud.AutoLoot = options?.AutoLoot ?? false;
        _currentWorld = world;
        _hud.Content = content;
        _barLayouts = barLayouts;
        _debugTitle = debugTitle;
        _frontend = frontend;
        _openWorld = openWorld;
        // A world may be left out only when both the front end and the callback that opens worlds
        // are given, since otherwise nothing could ever set _currentWorld.
        if (world is null && (frontend is null || openWorld is null))
            throw new ArgumentException("Without a world the game needs a front end to pick one.", nameof(world));
        // The editor is not another screen of the game; it is a full client sitting on top of the
        // same authority, so it cannot begin until there is a world wearing that authority.
        _editor = editorSession is null
            ? null
            : new EditorController(world ?? throw new ArgumentException("The editor needs a world.", nameof(world)), editorSession);
        // With the editor present the HUD keeps clear of it and the window title names the editor.
        bool editing = _editor is not null;
        _hud.KeepClearOfEditor = editing;
        // A 1280 by 720 back buffer with vsync; the window can be resized, so drawing code reads
        // the viewport each frame instead of these numbers.
        _graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = 1280,
            PreferredBackBufferHeight = 720,
            SynchronizeWithVerticalRetrace = true,
        };
        // With a variable time step, Update runs once per frame, so everything scales by
        // ElapsedGameTime.
        IsFixedTimeStep = false;
        IsMouseVisible = true;
        Window.AllowUserResizing = true;
        Window.Title = editing ? "Renvevik Editor" : "Renvevik";
        _input = new WindowInput(this);
    }

    protected override void LoadContent()
    {
        // One effect serves every mesh; DiffuseColor is used as a per-draw tint and ResetTint puts
        // it back to white, with fog off, after each tinted draw.
        _effect = new BasicEffect(GraphicsDevice)
        {
            VertexColorEnabled = true,
            LightingEnabled = true,
        };
        _effect.EnableDefaultLighting();
        _effect.SpecularColor = Vector3.Zero;

        _props = new PropMeshes(GraphicsDevice);

        // The player, other player and NPC meshes share a capsule body and a nose box offset along
        // +Z that turns with facing; only the body colour differs.
        _player = new Mesh(GraphicsDevice, new MeshBuilder()
            .AddCapsule(0.4f, 1.8f, PlayerColor, 20, 6)
            .AddBox(new Vector3(0f, 1.45f, 0.42f), new Vector3(0.2f, 0.2f, 0.3f), NoseColor));
        _otherPlayer = new Mesh(GraphicsDevice, new MeshBuilder()
            .AddCapsule(0.4f, 1.8f, OtherPlayerColor, 20, 6)
            .AddBox(new Vector3(0f, 1.45f, 0.42f), new Vector3(0.2f, 0.2f, 0.3f), NoseColor));
        _npc = new Mesh(GraphicsDevice, new MeshBuilder()
            .AddCapsule(0.4f, 1.8f, NpcColor, 20, 6)
            .AddBox(new Vector3(0f, 1.45f, 0.42f), new Vector3(0.2f, 0.2f, 0.3f), NoseColor));
        // Mob and companion share one box body and snout and differ only in colour.
        _mob = new Mesh(GraphicsDevice, new MeshBuilder()
            .AddBox(new Vector3(0f, 0.5f, 0f), new Vector3(1.2f, 1f, 1.4f), MobColor)
            .AddBox(new Vector3(0f, 0.55f, 0.8f), new Vector3(0.5f, 0.35f, 0.3f), SnoutColor));
        _companion = new Mesh(GraphicsDevice, new MeshBuilder()
            .AddBox(new Vector3(0f, 0.5f, 0f), new Vector3(1.2f, 1f, 1.4f), CompanionColor)
            .AddBox(new Vector3(0f, 0.55f, 0.8f), new Vector3(0.5f, 0.35f, 0.3f), SnoutColor));
        // A unit-radius ring that is scaled at draw time for target, spirit and loot rings; the
        // shadow uses the same builder with an inner value of zero.
        _ring = new Mesh(GraphicsDevice, new MeshBuilder().AddRing(0.85f, 1f, Color.White, 48));
        _shadow = new Mesh(GraphicsDevice, new MeshBuilder().AddRing(0f, 1f, ShadowColor, 48));
        _healthBars = new HealthBars(GraphicsDevice);
        // Two cones with heights 1 and -1, pointing opposite ways from a shared base.
        _sparkle = new Mesh(GraphicsDevice, new MeshBuilder()
            .AddCone(1f, 1f, LootSparkle.PaleSilver, 16)
            .AddCone(1f, -1f, LootSparkle.PaleSilver, 16));
        _spiritPillar = new Mesh(GraphicsDevice, new MeshBuilder().AddBox(new Vector3(0f, 1.1f, 0f), new Vector3(0.3f, 2.2f, 0.3f), SpiritColor));
        _duelFlag = new Mesh(GraphicsDevice, new MeshBuilder()
            .AddBox(new Vector3(0f, 1.25f, 0f), new Vector3(0.08f, 2.5f, 0.08f), DuelPoleColor) // the pole
            .AddBox(new Vector3(0.34f, 2.2f, 0f), new Vector3(0.6f, 0.4f, 0.03f), DuelClothColor)); // the cloth

        // A world passed to the constructor starts its view now; otherwise the front end opens one
        // later. Either way this runs after the device exists, since the ground mesh needs it.
        if (_currentWorld is not null)
            StartWorldView();

        // Key-down events feed _keyPresses so a press that starts and ends between two frames is
        // not lost.
        _input.KeyDown += _keyPresses.OnKeyDown;
        _previousKeys = _input.Keyboard;
        _previousMouse = _input.Mouse;

        if (_frontend is not null)
            _frontendUi = new ImGuiFrontendUi(this, _input, _frontend);
        if (_editor is not null)
        {
            _editor.LoadContent(GraphicsDevice);
            // The editor camera starts at the local player, or at the origin when none is found.
            _editor.PlaceCamera(FindLocalPlayer()?.Position ?? NVector3.Zero);
            _editorUi = new ImGuiEditorUi(this, _input, _editor);
        }
        _hudUi = new ImGuiHudUi(this, _input, _hud);
    }

    /// <summary>
    /// Each call uses ?. because fields declared null! are still null if LoadContent never ran.
    /// </summary>
    protected override void UnloadContent()
    {
        _ground?.Dispose();
        _player?.Dispose();
        _otherPlayer?.Dispose();
        _npc?.Dispose();
        _mob?.Dispose();
        _companion?.Dispose();
        _ring?.Dispose();
        _sparkle?.Dispose();
        _shadow?.Dispose();
        _healthBars?.Dispose();
        _props?.Dispose();
        _spiritPillar?.Dispose();
        _hudUi?.Dispose();
        _effect?.Dispose();
        _editorUi?.Dispose();
        _editor?.Dispose();
        _frontendUi?.Dispose();
    }

    #endregion

    // Game Loop Methods
    #region Game Loop

    protected override void Update(GameTime gameTime)
    {
        // With no world open the frame belongs to the front end only.
        if (_currentWorld is null)
        {
            UpdateFrontend(gameTime.ElapsedGameTime);
            base.Update(gameTime);
            return;
        }

        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // A chat box claims the keyboard outright: while it is open the bar keys are text, too.
        bool WantsKeyboard = (_editorUi?.WantsKeyboard ?? false) || _hud.ChatTyping;
        bool WantsMouse = (_editorUi?.WantsMouse ?? false) || (_hudUi?.WantsMouse ?? false);
        // When the window is inactive or the keyboard is claimed, keys becomes the default state
        // with nothing down, which also stops movement and modifiers.
        bool keysOn = _input.Active && !WantsKeyboard;
        // The real state is kept for _previousKeys so edge detection stays right once the keyboard
        // is handed back.
        KeyboardState realKeys = _input.Keyboard;
        KeyboardState keys = keysOn ? realKeys : default;
        MouseState mouse = _input.Mouse;

        // A press counts only while the keyboard is the game's, and _keyPresses combines this
        // frame's and last frame's state with the key-down events it recorded.
        bool Pressed(Keys key) => keysOn && _keyPresses.Pressed(key, keys.IsKeyDown(key), _previousKeys.IsKeyDown(key));

        (int, float)? PickEntity(NVector3 origin, NVector3 direction) =>
            EntityPicker.PickNearest(origin, direction, World.Entities, null, CursorTargeting.PickHalfExtents);

        // Mouse clicks reach the world only with the window active, the cursor inside the viewport
        // and no UI wanting the mouse.
        bool onGround = _input.Active && !WantsMouse && GraphicsDevice.Viewport.Bounds.Contains(mouse.X, mouse.Y);
        bool editorConsumed = false;
        bool ClaimedLeftClick = false;

        if (_editor is not null)
        {
            // F1 switches between playing and editing.
            if (Pressed(Keys.F1))
                _editor.ToggleMode(ToNumerics(_camera.Position), _camera.Yaw, _camera.Pitch);
            // Read before _editor.Update, so it reflects the editor's state coming into this
            // frame.
            ClaimedLeftClick = _editor.OwnsLeftClick;
            var (rayOrigin, rayDirection) = CursorRay(mouse.X, mouse.Y);
            editorConsumed = _editor.Update(
                new EditorInput(keys, Pressed, mouse, _previousMouse, onGround, rayOrigin, rayDirection, deltaTime),
                PickEntity);
        }

        // Without an editor the game is always in play mode; with one, only its Play mode lets
        // game keys and movement through.
        bool play = _editor is null || _editor.Mode == EditorCameraMode.Play;
        // HeldOrTapped keeps a short Space tap between two frames from being missed.
        bool jump = play && keysOn && _keyPresses.HeldOrTapped(Keys.Space,
            keys.IsKeyDown(Keys.Space), _previousKeys.IsKeyDown(Keys.Space));

        if (play && Pressed(Keys.Enter))
            _hud.OpenChat();

        // Escape closes, in order: the right-click menu, then the targeting, and only with nothing of any
        // of those to close does it leave the game. An Escape the editor already used claims none of it.
        if (Pressed(Keys.Escape) && !editorConsumed)
        {
            if (_hud.PlayerMenuFor is not null)
                _hud.ClosePlayerMenu();
            else if (World.TargetId is not null)
                World.SelectTarget(null);
            else if (_editor == null)
            {
                if (_frontend is not null)
                {
                    LeaveWorld(null);
                    return;
                }

                Exit();
                return;
            }
        }

        if (play && Pressed(Keys.Tab))
            World.CycleTarget();

        if (play && Pressed(Keys.F2))
            World.CycleFriendlyTarget();

        if (play && Pressed(Keys.C))
            _hud.ToggleCharacterWindow();
        if (play && Pressed(Keys.O))
            _hud.ToggleOptionsWindow();
        if (play && Pressed(Keys.B))
            _hud.ToggleBagsWindow();
        if (play && Pressed(Keys.P))
            _hud.ToggleSpellbook();
        if (play && Pressed(Keys.L))
            _hud.ToggleQuestLog();
        if (play && Pressed(Keys.N))
            _hud.ToggleTalents();

        // Taken from keys rather than realKeys, so modifiers read as released while the keyboard
        // is claimed.
        bool shift = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
        bool ctrl = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);

        // Every bar key; the spell slot behind it in the current bar decides what a press does.
        foreach (Keys key in _hud.Keys.KeysUsed)
            if (play && Pressed(key))
            {
                // SlotFor may give no slot for this key and modifier combination, in which case
                // the press does nothing.
                int? slot = _hud.Keys.SlotFor(key, shift, ctrl);
                if (slot is not null)
                {
                    World.UseAbility(slot.Value);
                    _hud.OnKeyPressed(slot.Value);
                }
            }

        // Bar slot hit tests use the current viewport size, which changes when the window is
        // resized.
        NVector2 barScreen = new(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);

        // A finished drag that changed the bar is saved with the character's layout.
        if (_hud.DraggingSlot is not null && mouse.LeftButton == ButtonState.Released
            && _hud.EndDrag(World, HudController.SlotAt(new NVector2(mouse.X, mouse.Y), barScreen)))
            _barLayouts?.Set(BarLayoutKey(), World.BarLayout);
        if (_hud.DraggingSpell is not null && mouse.LeftButton == ButtonState.Released
            && _hud.EndSpellDrag(World, HudController.SlotAt(new NVector2(mouse.X, mouse.Y), barScreen)))
            _barLayouts?.Set(BarLayoutKey(), World.BarLayout);

        if (play && onGround)
        {
            // Only a fresh left press counts: on a bar slot it starts dragging that ability,
            // anywhere else it closes the player menu and picks a target.
            if (!ClaimedLeftClick && mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released)
            {
                if (HudController.SlotAt(new NVector2(mouse.X, mouse.Y), barScreen) is { } startedAbility)
                    _hud.BeginDrag(World, startedAbility);
                else
                {
                    _hud.ClosePlayerMenu();
                    SelectUnderCursor(mouse.X, mouse.Y);
                }
            }

            // A right click on a bar slot does nothing here; anywhere else it is the click on the zone.
            if (_rightClick.Update(mouse.RightButton == ButtonState.Pressed, mouse.X, mouse.Y) is { } click)
            {
                var (clickX, clickY) = click;
                if (HudController.SlotAt(new NVector2(clickX, clickY), barScreen) is null)
                    AttackUnderCursor(clickX, clickY, shift);
            }

            // UpdateCamera compares against _previousMouse, so it has to run before that field is
            // overwritten below.
            UpdateCamera(mouse);
        }
        else
            _rightClick.Cancel();

        // Previous states change only after every edge test of this frame; doing it earlier would
        // make every Pressed check false.
        _previousKeys = realKeys;
        _previousMouse = mouse;
        _keyPresses.EndFrame();

        if (!play)
            keys = default;

        // Each axis lies between -1 and 1; holding W and S together gives 0. The result is turned
        // into a world direction from the camera yaw.
        int forwardInput = (keys.IsKeyDown(Keys.W) ? 1 : 0) - (keys.IsKeyDown(Keys.S) ? 1 : 0);
        int strafeInput = (keys.IsKeyDown(Keys.D) ? 1 : 0) - (keys.IsKeyDown(Keys.A) ? 1 : 0);
        NVector2 move = CameraRelativeInput.ToWorldDirection(_camera.Yaw, forwardInput, strafeInput);
        _facing = PlayerFacing.Next(_facing, move, forwardInput < 0);

        World.SetMoveIntent(move, _facing);
        World.SetJumpHeld(jump);
        // The target is read before the world advances, so the attacker tracker can compare it
        // with the target the world holds after this tick's events.
        int? target = World.TargetId;

        World.Update(gameTime.ElapsedGameTime);

        // Auto-attack: when the target dies, whichever enemy attacked last becomes the next target,
        // unless the player has switched that off.
        if (_attackers.Update(World.Events, World.LocalPlayerId, target, World.Entities) is { } next && _hud.AutoTargetNext)
        {
            World.SelectTarget(next);
            World.StartAutoAttack();
        }

        // Options are written only when the HUD value differs from the stored one, so nothing is
        // saved on ordinary frames.
        if (_hud.AutoTargetNext != (_options?.AutoTargetNext ?? true))
            _options?.SetAutoTargetNext(_hud.AutoTargetNext);

        if (_hud.AutoLoot != (_options?.AutoLoot ?? false))
            _options?.SetAutoLoot(_hud.AutoLoot);

        // Only a network world supplies a character name; other worlds leave it null.
        _hud.OwnName = World is NetWorld network ? network.CharacterName : null;
        _hud.Update(World, gameTime.ElapsedGameTime);
        if (_hud.TrackingChanged)
        {
            // The flag is cleared before saving so one change leads to one save under the same key
            // as the bar layout.
            _hud.TrackingChanged = false;
            _trackedQuests?.Set(BarLayoutKey(), _hud.TrackedIds());
        }

        UpdateFlashes(deltaTime);
        _modelYaw.Update(World.Entities, deltaTime);
        // Runs after the world update so a zone change from this tick gets its new ground before
        // drawing.
        RebuildGroundIfZoneChanged();

        if (_editor?.Content.QuitApproved ?? false)
        {
            Exit();
            return;
        }
        // The asterisk marks unsaved editor changes; it is skipped in debug mode so the debug
        // title is not overwritten.
        if (_editor != null && !_debugTitle)
        {
            string title = _editor.Content.HasUnsavedChanges ? "Renvevik Editor *" : "Renvevik Editor";
            if (Window.Title != title)
                Window.Title = title;
        }

        if (_currentWorld is IConnectionStatus status)
        {
            UpdateConnectionTitle(status);
            // A lost connection with a front end returns there with a description; without a front
            // end the game stays in the world showing a disconnected title.
            if (status.State == ConnectionState.Disconnected && _frontend is not null)
            {
                LeaveWorld(FrontendController.DescribeDisconnect(status.End, status.DisconnectReason));
                return;
            }
        }

        if (FindLocalPlayer() is { } player)
        {
            // Only the camera height is smoothed; X and Z follow the player exactly.
            _cameraHeight = SmoothFollow.Toward(_cameraHeight, player.Position.Y, CameraHeightSmoothing, (float)gameTime.ElapsedGameTime.TotalSeconds);
            _camera.Target = new Vector3(player.Position.X, _cameraHeight, player.Position.Z);

            if (_debugTitle)
            {
                TrackJumps(player);
                UpdateDebugTitle(gameTime, player);
            }
        }

        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        // Runs before drawing so the crash log already names the screen being drawn.
        NoteScreenChanges();
        DrawFrame(gameTime);
        base.Draw(gameTime);
    }

    private void DrawFrame(GameTime gameTime)
    {
        GraphicsDevice.Clear(SkyColor);
        if (_currentWorld is null)
        {
            _frontendUi?.Draw(gameTime);
            return;
        }

        // Set at the start of each world frame, so the 3D pass does not depend on states that
        // earlier drawing left on the device.
        GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        GraphicsDevice.BlendState = BlendState.Opaque;

        BasicEffect effect = _effect;
        // The view comes from the editor's fly camera when it is active, otherwise from the follow
        // camera.
        effect.View = CurrentView;
        effect.Projection = Projection();
        effect.LightingEnabled = true;
        ResetTint(effect);

        // StartWorldView has always built the ground before a world frame is drawn, hence the
        // null-forgiving access.
        _ground!.Draw(GraphicsDevice, effect, Matrix.Identity);

        // Props and spirit points are left out while the editor is present; it draws its own
        // overlays with the same prop meshes further down.
        if (_editor is null)
            foreach (PropView prop in World.Zone.Props)
                _props.Draw(GraphicsDevice, effect, prop);

        if (_editor is null)
            foreach (SpiritPointDef spirit in World.Zone.SpiritPoints)
                DrawSpiritPoint(effect, spirit);

        foreach (DuelFlag flag in _hud.DuelFlagsInView)
            _duelFlag.Draw(GraphicsDevice, effect, Matrix.CreateTranslation(flag.Position.X, 0f, flag.Position.Z));

        // Every shadow is drawn before any entity, and the target ring is drawn right after its
        // entity.
        int? targetId = World.TargetId;
        foreach (EntityView entity in World.Entities)
            DrawShadow(effect, entity);

        foreach (EntityView entity in World.Entities)
        {
            DrawEntity(effect, entity);
            if (entity.Id == targetId)
                DrawTargetRing(effect, entity);
        }

        _editor?.DrawOverlays(effect, _props);
        ResetTint(effect);
        DrawLootSparkles(effect, gameTime);

        // Health bars are drawn unlit, so they keep their flat colours whatever way they face.
        effect.LightingEnabled = false;
        ResetTint(effect);
        Matrix cameraBasis = HealthBars.CameraBasis(effect.View);
        foreach (EntityView entity in World.Entities)
        {
            // Dead entities and NPCs get no bar; players' bars sit 2.25 above their position and
            // all others 1.55.
            if (entity.IsDead || entity.Kind == EntityKind.Npc)
                continue;
            float barHeight = entity.Kind == EntityKind.Player ? 2.25f : 1.55f;
            Color barColor = entity.Kind == EntityKind.Player ? PlayerBar : MobBar;
            _healthBars.DrawWorldBar(GraphicsDevice, effect, cameraBasis,
                ToXna(entity.Position) + new Vector3(0f, barHeight, 0f), entity.HealthFraction, barColor);
        }

        ResetTint(effect);
        // The local player's HUD bar turns dim gray while dead.
        if (FindLocalPlayer() is { } player)
            _healthBars.DrawHud(GraphicsDevice, player.HealthFraction, player.IsDead ? Color.DimGray : PlayerBar);

        // The matrices and viewport are captured once, so the HUD's projection callback uses
        // exactly what this frame drew with.
        Matrix view = effect.View;
        Matrix projection = effect.Projection;
        Viewport viewport = GraphicsDevice.Viewport;
        // The camera's world position is the translation of the inverted view matrix.
        _hudUi?.Draw(gameTime, World, point => ToScreen(viewport, projection, view, point),
            ToNumerics(Matrix.Invert(view).Translation));
        _editorUi?.Draw(gameTime);
    }

    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        // The editor can refuse to quit, which cancels the exit; AutotestFinished is always false,
        // so that check never skips TryQuit.
        if (_editor is not null && !AutotestFinished && !_editor.Content.TryQuit())
        {
            args.Cancel = true;
            return;
        }

        // With a front end, both the open and the connecting world are disposed and cleared before
        // the front end shuts down.
        if (_frontend is not null)
        {
            (_currentWorld as IDisposable)?.Dispose();
            _currentWorld = null;
            (_joiningWorld as IDisposable)?.Dispose();
            _joiningWorld = null;
            _frontend.Shutdown();
        }

        base.OnExiting(sender, args);
    }

    #endregion

    // Screens, worlds and sessions
    #region Sessions

    private static bool AutotestFinished => false;

    private void NoteScreenChanges()
    {
        string screen = DescribeScreen();
        if (screen != _noted)
        {
            _noted = screen;
            CrashLog.Note(screen);
        }
    }

    /// <summary>
    /// Builds a line such as "Editor: windows bags (B), loot", or names the world's type in place
    /// of "Editor" when there is no editor.
    /// </summary>
    private string DescribeScreen()
    {
        IWorld? world = _currentWorld;
        if (world is null)
            return $"Front end: {_frontend?.Screen}";

        List<string> windows = new();
        if (_hud.CharacterWindowOpen)
            windows.Add("character (C)");
        if (_hud.BagsWindowOpen)
            windows.Add("bags (B)");
        if (_hud.OptionsWindowOpen)
            windows.Add("options (O)");
        if (_hud.SpellbookOpen)
            windows.Add("spellbook (P)");
        if (_hud.TalentsOpen)
            windows.Add("talents (N)");
        if (world.OpenNpc is { } npcWindow)
            windows.Add("NPC " + npcWindow.Npc.Id);
        if (world.OpenLoot is not null)
            windows.Add("loot");
        if (_hud.PendingDestroy is not null)
            windows.Add("destroy question");

        return (_editor != null ? "Editor" : world.GetType().Name) + ": windows "
            + (windows.Count == 0 ? "none" : string.Join(", ", windows));
    }

    /// <summary>
    /// Every in-world path goes through this, so code running after LeaveWorld must return before
    /// touching it.
    /// </summary>
    private IWorld World => _currentWorld ?? throw new InvalidOperationException("No world is open.");

    private void UpdateFrontend(TimeSpan elapsed)
    {
        // The title is reset every front end frame, clearing any connection or editor title left
        // by the world that was just closed.
        if (Window.Title != "Renvevik")
            Window.Title = "Renvevik";

        _frontend!.Update(elapsed);
        FrontendChoice choice = _frontend.TakeChoice();
        if (choice == FrontendChoice.Quit)
            Exit();
        else if (choice == FrontendChoice.CancelJoin)
        {
            (_joiningWorld as IDisposable)?.Dispose();
            _joiningWorld = null;
            _frontend.JoinEnded(null, null);
        }
        else if (choice != FrontendChoice.None)
        {
            // A world that reports connection status is only joining, so it waits in
            // _joiningWorld; any other world becomes current at once.
            IWorld? opened = _openWorld!(choice);
            if (opened is null)
            {
                _frontend.ReturnFromWorld("That world couldn't be opened; see the console.");
                return;
            }

            if (opened is IConnectionStatus)
                _joiningWorld = opened;
            else
            {
                _currentWorld = opened;
                StartWorldView();
            }
        }

        if (_joiningWorld is not null)
            UpdateJoining(elapsed);

        // The front end keeps the previous input states fresh, so the first in-world frame does
        // not read an old press as new.
        _previousKeys = _input.Keyboard;
        _previousMouse = _input.Mouse;
        _keyPresses.EndFrame();
    }

    private void UpdateJoining(TimeSpan elapsed)
    {
        IWorld joining = _joiningWorld!;
        // The joining world is advanced here because nothing else updates it until it becomes
        // current.
        joining.Update(elapsed);
        IConnectionStatus status = (IConnectionStatus)joining;
        // On failure the world is disposed and the reason goes both to the console and back to the
        // front end.
        if (status.State == ConnectionState.Disconnected)
        {
            (joining as IDisposable)?.Dispose();
            _joiningWorld = null;
            Console.WriteLine("Renvevik: couldn't join: " + status.DisconnectReason);
            _frontend!.JoinEnded(status.End, status.DisconnectReason);
            return;
        }

        // The world is entered only once the server has placed our own character in it.
        if (status.State == ConnectionState.Connected
            && joining.LocalPlayerId is { } id
            && joining.Entities.Any(e => e.Id == id))
        {
            _joiningWorld = null;
            _currentWorld = joining;
            _frontend!.JoinSucceeded();
            StartWorldView();
        }
    }

    /// <summary>
    /// Clears everything tied to the previous world (flashes, smoothed yaws, attackers, HUD) and
    /// loads this character's bar layout and tracked quests under the same key.
    /// </summary>
    private void StartWorldView()
    {
        _flashes.Clear();
        _modelYaw.Clear();
        _attackers.Clear();
        _rightClick.Cancel();
        _hud.Reset();
        World.SetBarLayout(_barLayouts?.Get(BarLayoutKey()));
        _hud.SetTracked(_trackedQuests?.Get(BarLayoutKey()));
        _connectionTitle = null;
        _reportedDisconnect = false;
        _debugJumps = 0;
        _debugApex = 0f;
        RebuildGroundIfZoneChanged();

        // Facing, camera yaw and camera height start from the local player, so the first frame
        // does not swing the view.
        if (FindLocalPlayer() is { } player)
        {
            _facing = player.Facing;
            _camera.Yaw = player.Facing;
            _cameraHeight = player.Position.Y;
        }
    }

    private string BarLayoutKey()
    {
        // Worlds without connection status all share the key made from two nulls.
        if (World is not IConnectionStatus connection)
            return ActionBarLayouts.KeyOf(null, null);
        return ActionBarLayouts.KeyOf(connection.RealmName, connection.CharacterName);
    }

    /// <summary>
    /// After this World throws, so callers return straight away.
    /// </summary>
    private void LeaveWorld(string? message)
    {
        (_currentWorld as IDisposable)?.Dispose();
        _currentWorld = null;
        _frontend!.ReturnFromWorld(message);
    }

    #endregion

    // Drawing the world
    #region Rendering

    private void RebuildGroundIfZoneChanged()
    {
        // The comparison is by reference, so any new zone object rebuilds the ground even if its
        // size is unchanged.
        if (ReferenceEquals(_groundZone, World.Zone) && _ground != null)
            return;

        _ground?.Dispose();
        _groundZone = World.Zone;
        _ground = new Mesh(GraphicsDevice, BuildGround(_groundZone));
    }

    private void DrawEntity(BasicEffect effect, EntityView entity)
    {
        // Dead entities are drawn at 35 percent brightness.
        effect.DiffuseColor = entity.IsDead ? new Vector3(0.35f) : Vector3.One;
        if (_flashes.TryGetValue(entity.Id, out Flash flash))
        {
            // With fog start and end both zero, BasicEffect fogs every pixel fully, so the whole
            // mesh shows the solid flash colour.
            effect.FogEnabled = true;
            effect.FogColor = flash.Color;
            effect.FogStart = 0f;
            effect.FogEnd = 0f;
        }

        // The yaw is the smoothed value from _modelYaw, not the raw facing.
        Matrix placement = Matrix.CreateRotationY(_modelYaw.Of(entity.Id, entity.Facing))
            * Matrix.CreateTranslation(ToXna(entity.Position));
        if (entity.Kind == EntityKind.Npc)
            _npc.Draw(GraphicsDevice, effect, placement);
        else if (entity.Kind == EntityKind.Player)
        {
            // A dead player lies on the ground.
            Matrix pose = entity.IsDead
                ? Matrix.CreateRotationX(MathHelper.PiOver2) * Matrix.CreateTranslation(0f, 0.4f, 0f)
                : Matrix.Identity;
            (entity.Id == World.LocalPlayerId ? _player : _otherPlayer).Draw(GraphicsDevice, effect, pose * placement);
        }
        else
        {
            // Dead mobs and companions are squashed to 30 percent height.
            Matrix pose = entity.IsDead ? Matrix.CreateScale(1f, 0.3f, 1f) : Matrix.Identity;
            (entity.IsCompanion ? _companion : _mob).Draw(GraphicsDevice, effect, pose * placement);
        }

        // Clears the flash fog and dim tint, so the next draw starts white.
        ResetTint(effect);
    }

    private void DrawShadow(BasicEffect effect, EntityView entity)
    {
        // Mobs get radius 0.85 and everything else 0.45; the shadow shrinks as the entity rises,
        // down to 60 percent at a height of 3 or more. A mob at Y 1.5 has lift 0.5 and radius 0.85
        // × 0.8 = 0.68.
        float radius = entity.Kind == EntityKind.Mob ? 0.85f : 0.45f;
        float lift = Math.Clamp(entity.Position.Y / 3f, 0f, 1f);
        radius *= 1f - 0.4f * lift;
        // The shadow always sits just above the ground at Y 0.015, whatever height the entity is
        // at.
        _shadow.Draw(GraphicsDevice, effect,
            Matrix.CreateScale(radius) * Matrix.CreateTranslation(entity.Position.X, 0.015f, entity.Position.Z));
    }

    private void DrawSpiritPoint(BasicEffect effect, SpiritPointDef spirit)
    {
        Matrix placement = Matrix.CreateTranslation(spirit.Position.X, 0f, spirit.Position.Z);
        effect.DiffuseColor = SpiritColor.ToVector3();
        // A ring scaled to 1.6 and tinted with the spirit colour; the pillar itself keeps its own
        // vertex colour.
        _ring.Draw(GraphicsDevice, effect,
            Matrix.CreateScale(1.6f) * Matrix.CreateTranslation(spirit.Position.X, 0.03f, spirit.Position.Z));
        ResetTint(effect);
        _spiritPillar.Draw(GraphicsDevice, effect, placement);
    }

    private static NVector2? ToScreen(Viewport viewport, Matrix projection, Matrix view, NVector3 point)
    {
        Vector3 projected = viewport.Project(ToXna(point), projection, view, Matrix.Identity);
        float depth = projected.Z;
        // Points behind the camera or past the far plane fall outside 0..1 in depth and give null;
        // the negated form also rejects NaN.
        if (!(depth > 0f) || !(depth < 1f))
            return null;
        return new NVector2(projected.X, projected.Y);
    }

    private void DrawLootSparkles(BasicEffect effect, GameTime gameTime)
    {
        // Only dead entities whose ids appear in the lootable list get a sparkle.
        IReadOnlyList<int> corpses = World.LootableCorpses;
        if (corpses.Count == 0)
            return;

        float time = (float)gameTime.TotalGameTime.TotalSeconds;
        effect.LightingEnabled = false;
        foreach (EntityView entity in World.Entities)
        {
            if (!entity.IsDead || !corpses.Contains(entity.Id))
                continue;

            // The sparkle bobs by up to 0.12 at 3 radians per second and spins at 2.5; every
            // corpse shares the same phase.
            float bob = 0.12f * MathF.Sin(time * 3f);
            Matrix spin = Matrix.CreateScale(0.14f, 0.2f, 0.14f) * Matrix.CreateRotationY(time * 2.5f);
            effect.DiffuseColor = LootSparkle.DiamondTint(time);
            _sparkle.Draw(GraphicsDevice, effect,
                spin * Matrix.CreateTranslation(entity.Position.X, entity.Position.Y + 0.95f + bob, entity.Position.Z));

            effect.DiffuseColor = LootSparkle.LakeTeal.ToVector3();
            // The ground ring under a corpse pulses by up to 8 percent around radius 0.9.
            float pulse = 1f + 0.08f * MathF.Sin(time * 4f);
            _ring.Draw(GraphicsDevice, effect,
                Matrix.CreateScale(0.9f * pulse) * Matrix.CreateTranslation(entity.Position.X, 0.035f, entity.Position.Z));
            ResetTint(effect);
        }
        effect.LightingEnabled = true;
    }

    private void DrawTargetRing(BasicEffect effect, EntityView target)
    {
        // Mobs get a 1.2 ring and others 0.8; the colour follows HudController.IsHostileRing.
        float radius = target.Kind == EntityKind.Mob ? 1.2f : 0.8f;
        effect.DiffuseColor = (HudController.IsHostileRing(World, target) ? HostileRing : FriendlyRing).ToVector3();
        _ring.Draw(GraphicsDevice, effect,
            Matrix.CreateScale(radius) * Matrix.CreateTranslation(target.Position.X, 0.03f, target.Position.Z));
        ResetTint(effect);
    }

    private static void ResetTint(BasicEffect effect)
    {
        effect.DiffuseColor = Vector3.One;
        effect.FogEnabled = false;
    }

    private Matrix Projection() => FollowCamera.Projection(GraphicsDevice.Viewport.AspectRatio);

    /// <summary>
    /// Mouse rays and the rendered view both use this, so picking stays in step with the view the
    /// player sees.
    /// </summary>
    private Matrix CurrentView => _editor is { Mode: EditorCameraMode.Fly } editor ? editor.FlyView : _camera.View;

    #endregion

    // Mouse, targeting and camera
    #region Input

    private (NVector3, NVector3) CursorRay(int x, int y) =>
        CursorTargeting.Ray(GraphicsDevice.Viewport, Projection(), CurrentView, x, y);

    /// <summary>
    /// Clicking where nothing is picked keeps the current target.
    /// </summary>
    private void SelectUnderCursor(int x, int y)
    {
        int? picked = CursorTargeting.SelectAt(CursorRay(x, y), World.Entities, World.LocalPlayerId);
        if (picked.HasValue)
            World.SelectTarget(picked);
    }

    // A right click attacks an enemy, opens a player's menu, loots a corpse or talks to an NPC,
    // whichever is found first under the cursor.
    private void AttackUnderCursor(int x, int y, bool shift)
    {
        var ray = CursorRay(x, y);
        _hud.ClosePlayerMenu();

        // The opponent id is passed only while a duel is being fought; otherwise it is null.
        int? duelOpponent = World.Duel is { Fighting: true } duel ? duel.OpponentId : null;
        if (CursorTargeting.AttackAt(ray, World.Entities, World.LocalPlayerId, duelOpponent,
                e => HudController.IsHostileRing(World, e)) is { } enemy)
        {
            World.SelectTarget(enemy);
            World.StartAutoAttack();
            return;
        }

        if (CursorTargeting.PlayerAt(ray, World.Entities, World.LocalPlayerId) is { } otherPlayer)
        {
            World.SelectTarget(otherPlayer);
            _hud.OpenPlayerMenu(otherPlayer, new NVector2(x, y));
            return;
        }

        if (CursorTargeting.LootAt(ray, World.Entities, World.LocalPlayerId, World.LootableCorpses) is { } corpse)
        {
            _hud.ClickCorpse(World, corpse, shift);
            return;
        }

        if (CursorTargeting.NpcAt(ray, World.Entities, World.LocalPlayerId) is { } npc)
        {
            World.SelectTarget(npc);
            HudController.ClickNpc(World, npc);
        }
    }

    private void UpdateFlashes(float seconds)
    {
        // The keys are copied first because entries are changed or removed while they are walked.
        _flashIds.Clear();
        _flashIds.AddRange(_flashes.Keys);
        foreach (int id in _flashIds)
        {
            // Each flash loses this frame's time; at 60 frames per second a 0.15 second hit tint
            // lasts about nine frames.
            Flash flash = _flashes[id] with { SecondsLeft = _flashes[id].SecondsLeft - seconds };
            if (flash.SecondsLeft <= 0f)
                _flashes.Remove(id);
            else
                _flashes[id] = flash;
        }

        // New events are applied after the countdown, so a flash begun this frame gets its full
        // time, and a new hit replaces whatever flash the entity had.
        foreach (SimEvent simEvent in World.Events)
        {
            if (simEvent.Kind == SimEventKind.Hit)
                _flashes[simEvent.TargetId] = new Flash(HitFlashColor, HitFlashSeconds);
            else if (simEvent.Kind == SimEventKind.Evade)
                _flashes[simEvent.TargetId] = new Flash(EvadeFlashColor, EvadeFlashSeconds);
        }
    }

    private void UpdateCamera(MouseState mouse)
    {
        // Holding the right button turns the camera; the wheel zooms.
        if (mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Pressed)
        {
            _camera.Yaw -= (mouse.X - _previousMouse.X) * MouseTurnSpeed;
            _camera.Pitch += (mouse.Y - _previousMouse.Y) * MouseTurnSpeed;
        }

        // The wheel value grows by 120 per notch, so a partial step on a fine-grained wheel zooms
        // by a fractional power.
        int notches = mouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;
        if (notches != 0)
            _camera.Distance *= MathF.Pow(ZoomPerNotch, notches / 120f);
    }

    #endregion

    // Window title and debugging
    #region Title

    private void UpdateDebugTitle(GameTime gameTime, EntityView player)
    {
        _framesSinceTitle++;
        _titleRefresh += gameTime.ElapsedGameTime;
        // The title is rewritten at most every quarter second; frames are counted in between.
        if (_titleRefresh < TimeSpan.FromSeconds(0.25))
            return;

        string targetText = "none";
        if (FindEntity(World.TargetId) is { } target)
        {
            float distance = NVector2.Distance(new NVector2(target.Position.X, target.Position.Z),
                new NVector2(player.Position.X, player.Position.Z));
            targetText = string.Create(CultureInfo.InvariantCulture,
                $"{target.Id} hp {target.Health}/{target.MaxHealth}{(target.IsDead ? " dead" : string.Empty)} at {target.Position.X:F1},{target.Position.Z:F1} dist {distance:F1}");
        }

        // Average frames per second over the period: 15 frames in 0.25 seconds gives 60.
        double fps = _framesSinceTitle / _titleRefresh.TotalSeconds;

        string flyText = _editor is { Mode: EditorCameraMode.Fly } editor
            ? string.Create(CultureInfo.InvariantCulture,
                $" | fly camera {editor.Camera.Position.X:F1},{editor.Camera.Position.Y:F1},{editor.Camera.Position.Z:F1}")
            : string.Empty;

        string predictionText = World is IPredictionStats stats
            ? string.Create(CultureInfo.InvariantCulture,
                $" | corrections {stats.Corrections} last {stats.LastCorrectionMeters:F3} m max {stats.LargestCorrectionMeters:F3} m snaps {stats.Snaps} unconfirmed {stats.UnconfirmedInputs}")
            : string.Empty;

        Window.Title = string.Create(CultureInfo.InvariantCulture,
            $"Renvevik | tick {World.Tick} | x {player.Position.X:F2} z {player.Position.Z:F2} y {player.Position.Y:F2} {(player.IsGrounded ? "ground" : "air")} | jumps {_debugJumps} apex {_debugApex:F2} | hp {player.Health}/{player.MaxHealth}{(player.IsDead ? " DEAD" : string.Empty)} | target {targetText} | facing {Degrees(player.Facing):F0} | camera {Degrees(_camera.Yaw):F0}{flyText} | {fps:F0} fps{(_connectionTitle == null ? string.Empty : " | " + _connectionTitle)}{predictionText}");
        _titleRefresh = TimeSpan.Zero;
        _framesSinceTitle = 0;
    }

    private void UpdateConnectionTitle(IConnectionStatus connection)
    {
        // Connecting, connected with realm and round trip, or disconnected with its reason; any
        // state besides the first two is shown as disconnected.
        string state = connection.State switch
        {
            ConnectionState.Connecting => "connecting...",
            ConnectionState.Connected => $"online on {connection.RealmName} ({connection.RoundTripMs} ms)",
            _ => "disconnected: " + connection.DisconnectReason,
        };
        _connectionTitle = state;

        if (connection.State == ConnectionState.Disconnected && !_reportedDisconnect)
        {
            _reportedDisconnect = true;
            Console.WriteLine("Renvevik: " + state);
        }

        string title = "Renvevik - " + state;
        // The debug title already includes this text, so the plain title is written only when the
        // debug title is off or there is no local player for it.
        if (!_debugTitle || FindLocalPlayer() is null)
        {
            if (Window.Title != title)
                Window.Title = title;
        }
    }

    private void TrackJumps(EntityView player)
    {
        foreach (SimEvent simEvent in World.Events)
        {
            // Each jump event for the player adds one jump and restarts the apex.
            if (simEvent.Kind == SimEventKind.Jumped && simEvent.TargetId == player.Id)
            {
                _debugJumps++;
                _debugApex = 0f;
            }
        }

        // The apex tracks the greatest Y while airborne or above zero.
        if (!player.IsGrounded || player.Position.Y > 0f)
            _debugApex = MathF.Max(_debugApex, player.Position.Y);
    }

    private static float Degrees(float yaw)
    {
        // Wraps into 0..360: a yaw of -90 degrees gives -90 after % and then 270.
        float degrees = MathHelper.ToDegrees(yaw) % 360f;
        return degrees < 0f ? degrees + 360f : degrees;
    }

    #endregion

    // Lookups, geometry and conversions
    #region Helpers

    private EntityView? FindLocalPlayer() => FindEntity(World.LocalPlayerId);

    /// <summary>
    /// A linear scan of the world's entities; a null id or one no longer present gives null.
    /// </summary>
    private EntityView? FindEntity(int? id)
    {
        if (id is null)
            return null;

        foreach (EntityView entity in World.Entities)
        {
            if (entity.Id == id)
                return entity;
        }

        return null;
    }

    // A checkerboard of grass tiles with fence posts along the zone's edges.
    private static MeshBuilder BuildGround(ZoneView zone)
    {
        MeshBuilder builder = new();
        // Partial tiles are clipped to the zone edge: a zone 25 wide has 3 tiles across, the last
        // running from 20 to 25.
        int tilesX = (int)MathF.Ceiling(zone.SizeX / TileSize);
        int tilesZ = (int)MathF.Ceiling(zone.SizeZ / TileSize);
        for (int tileX = 0; tileX < tilesX; tileX++)
        {
            for (int tileZ = 0; tileZ < tilesZ; tileZ++)
            {
                float x0 = tileX * TileSize;
                float z0 = tileZ * TileSize;
                float x1 = MathF.Min(x0 + TileSize, zone.SizeX);
                float z1 = MathF.Min(z0 + TileSize, zone.SizeZ);
                builder.AddQuad(new Vector3(x0, 0f, z0), new Vector3(x1, 0f, z0), new Vector3(x1, 0f, z1), new Vector3(x0, 0f, z1),
                    Vector3.Up, (tileX + tileZ) % 2 == 0 ? GrassLight : GrassDark);
            }
        }

        Vector3 postSize = new(0.4f, 2f, 0.4f);
        // Posts along the two X edges run from 0 in steps of 10 while within SizeX, so for a width
        // of 25 they stand at 0, 10 and 20.
        for (float x = 0f; x <= zone.SizeX; x += TileSize)
        {
            builder.AddBox(new Vector3(x, 1f, 0f), postSize, PostColor);
            builder.AddBox(new Vector3(x, 1f, zone.SizeZ), postSize, PostColor);
        }
        // The Z edges start at one tile and stop short of SizeZ, so they add no second post at the
        // corners the X loop already placed.
        for (float z = TileSize; z < zone.SizeZ; z += TileSize)
        {
            builder.AddBox(new Vector3(0f, 1f, z), postSize, PostColor);
            builder.AddBox(new Vector3(zone.SizeX, 1f, z), postSize, PostColor);
        }

        return builder;
    }

    /// <summary>
    /// Converts between the MonoGame and System.Numerics vector types, which the world API and the
    /// renderer use separately.
    /// </summary>
    private static Vector3 ToXna(NVector3 v) => new(v.X, v.Y, v.Z);

    private static NVector3 ToNumerics(Vector3 v) => new(v.X, v.Y, v.Z);

    #endregion

    private static readonly Color SkyColor = new(135, 180, 225);
    private static readonly Color GrassLight = new(104, 160, 82);
    private static readonly Color GrassDark = new(88, 142, 70);
    private static readonly Color PostColor = new(120, 110, 100);
    private static readonly Color PlayerColor = new(60, 110, 210);
    private static readonly Color OtherPlayerColor = new(60, 175, 165);
    private static readonly Color NpcColor = new(225, 195, 60);
    private static readonly Color NoseColor = new(245, 200, 60);
    private static readonly Color MobColor = new(125, 85, 50);
    private static readonly Color CompanionColor = new(60, 150, 140);
    private static readonly Color SnoutColor = new(90, 60, 35);
    private static readonly Color ShadowColor = new(45, 70, 40);
    private static readonly Color HostileRing = new(220, 50, 40);
    private static readonly Color FriendlyRing = new(70, 200, 90);
    private static readonly Color PlayerBar = new(60, 200, 80);
    private static readonly Color MobBar = new(210, 60, 50);
    private static readonly Color SpiritColor = new(150, 205, 255);
    /// <summary>
    /// Flash colours are Vector3 because they go straight into BasicEffect.FogColor.
    /// </summary>
    private static readonly Vector3 HitFlashColor = new(0.95f, 0.2f, 0.15f);
    private static readonly Vector3 EvadeFlashColor = new(0.85f, 0.9f, 1f);
    private static readonly Color DuelPoleColor = new(120, 90, 60);
    private static readonly Color DuelClothColor = new(200, 40, 35);

    /// <summary>
    /// A flash's fog colour and remaining seconds; UpdateFlashes replaces it with a copy that has
    /// less time.
    /// </summary>
    private readonly record struct Flash(Vector3 Color, float SecondsLeft);
}
