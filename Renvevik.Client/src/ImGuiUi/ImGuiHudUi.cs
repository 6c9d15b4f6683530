/*
 * Draws the game's whole heads-up interface with Dear ImGui each frame, reading the world through
 * IWorld and keeping the player-facing rules and pending questions in HudController. Draw opens a
 * frame on the renderer, then submits the world overlays (head names, combat numbers), the fixed
 * frames and bars, every window and question, and the floating messages, and finally closes the
 * frame. Each piece is rebuilt from scratch every frame and returns at once when it has nothing to
 * show. Several windows record in private flags whether the world gave them something to show, and
 * WantsMouse reads those flags with HudController's own state to decide whether the interface or
 * the world takes the mouse. Item drags run through ImGui drag-and-drop with an empty payload,
 * while the dragged slot itself is kept in HudController.
 */
using System.Globalization;
using System.Numerics;
using Renvevik.Client.Hud;
using Renvevik.Client.Input;
using Renvevik.Sim;
using Renvevik.WorldApi;
using ImGuiNET;

namespace Renvevik.Client.ImGuiUi;

/// <summary>
/// Every screen the player sees, drawn with Dear ImGui over the rules kept
/// in <see cref="HudController"/>.
/// </summary>
internal sealed partial class ImGuiHudUi : IDisposable
{
    // The overlay stays click-through: the world behind it must still take
    // every mouse input.
    private const ImGuiWindowFlags Overlay =
        ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.AlwaysAutoResize
        | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoInputs
        | ImGuiWindowFlags.NoFocusOnAppearing;

    // Names over heads are not drawn past this distance.
    private const float LabelDistance = 45f;

    /// <summary>
    /// Side of one action key in pixels: it centres the ability name rows, scales the cooldown veil
    /// and sizes the card that follows the cursor during a drag. The layout assumes the rectangles
    /// HudController.SlotRect hands back are this size, since text is placed from a rectangle's
    /// top-left corner.
    /// </summary>
    private const float KeySize = 56f;

    /// <summary>
    /// Holds the interface's state and rules (open windows, drags, pending questions, options);
    /// this class draws from it and passes clicks back into it.
    /// </summary>
    private readonly HudController _hud;
    /// <summary>
    /// Owns the ImGui frame: BeforeLayout and AfterLayout bracket each Draw, and Dispose releases
    /// it.
    /// </summary>
    private readonly ImGuiRenderer _renderer;

    // Windows that take input: they size themselves, keep no saved
    // settings and leave focus with the world when they appear.
    private const ImGuiWindowFlags InputWindow =
        ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize
        | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoFocusOnAppearing;

    /// <summary>
    /// Whether the world gave each of these screens something to show on the last Draw; each flag
    /// is set by its draw method before any early return, so a screen that closes clears its flag,
    /// and WantsMouse reads them.
    /// </summary>
    private bool _lootOpen;
    private bool _deathOpen;
    private bool _npcOpen;
    private bool _duelQuestionOpen;
    private bool _duelCountdownOpen;
    private bool _duelWarningOpen;
    private bool _chatOpen;

    /// <summary>
    /// Drag-and-drop payload type shared by every item slot's source and target and by the destroy
    /// button; ImGui matches payloads by this string, and no data travels with it.
    /// </summary>
    private const string ItemPayload = "OATH_ITEM";

    /// <summary>
    /// Builds its own ImGuiRenderer over the game and input source and hands off to the other
    /// constructor.
    /// </summary>
    public ImGuiHudUi(Microsoft.Xna.Framework.Game game, IInputSource input, HudController hud)
        : this(new ImGuiRenderer(game, input), hud)
    {
    }

    /// <summary>The HUD over a renderer of its own.</summary>
    public ImGuiHudUi(ImGuiRenderer renderer, HudController hud)
    {
        // The renderer is kept as given, and Dispose disposes it, so the caller hands over its
        // ownership with it.
        _renderer = renderer;
        _hud = hud;
    }

    /// <summary>Draws one frame of the interface.</summary>
    public void Draw(Microsoft.Xna.Framework.GameTime gameTime, IWorld world, Func<Vector3, Vector2?> toScreen, Vector3 eye)
    {
        // Starts the ImGui frame; every call below must come between this and AfterLayout. Every
        // piece that uses toScreen skips a point for which it returns null.
        _renderer.BeforeLayout(gameTime);
        // Read once and passed to the pieces that lay themselves out against the screen edges.
        var display = ImGui.GetIO().DisplaySize;

        // World overlays first: they paint on the background and foreground draw lists rather than
        // inside windows.
        HeadLabels(world, toScreen, eye);
        CombatTexts(world, toScreen);

        // Frames at the top left and top centre, each a click-through Overlay window.
        TargetFrame(world);
        PlayerFrame(world);
        CompanionFrame(world);

        // The bottom-centre pieces position themselves from the action bar's slot rectangles, so
        // they move together when the screen size changes.
        BuffRow(world, display);
        XpBar(world, display);
        ActionBar(world, display);
        CastBar(world, display);

        // Windows and questions that take input; each returns at once when HudController or the
        // world has nothing for it.
        CharacterWindow(world, display);
        BagsWindow(world, display);
        DestroyQuestion(world, display);
        OptionsWindow(display);
        LootWindow(world, display);
        NpcWindow(world, display);
        QuestDialog(world, display);
        SpellbookWindow(world, display);
        TalentWindow(world, display);
        RespecQuestion(world, display);
        QuestLogWindow(world, display);
        QuestTracker(world, display);
        AbandonQuestion(world, display);
        DeathWindow(world, display);
        ChatWindow(world, display);
        PlayerMenuWindow(world);
        DuelQuestion(world, display);
        DuelCountdownWindow(world, display);
        DuelOutOfBoundsWindow(world, display);

        // Floating messages come last, on the foreground draw list, each at its own height: quest
        // message 14% down, refusal 20%, flash 64%, notice 72%.
        QuestMessage(display);
        Flash(display);
        Notice(display);
        Refusal(display);

        // A drag that ended without a drop is given up.
        if (_hud.DraggingItem is not null && !ImGui.IsMouseDown(ImGuiMouseButton.Left))
        {
            // Runs after every window has been submitted, so the drop targets drawn this frame
            // have already had their chance at the release.
            _hud.CancelItemDrag();
        }

        // Ends the frame and renders it; nothing may be submitted to ImGui after this until the
        // next BeforeLayout.
        _renderer.AfterLayout();
    }

    /// <summary>
    /// Releases the renderer this instance was given or built.
    /// </summary>
    public void Dispose() => _renderer.Dispose();

    /// <summary>
    /// True when a window that takes input is open and the mouse is over
    /// the interface rather than the world.
    /// </summary>
    public bool WantsMouse
    {
        get
        {
            // HudController's state covers the windows it opens and closes; the private flags
            // cover those the world opens, as recorded during the last Draw, so this answer
            // reflects the frame drawn last.
            var anyWindow = _hud.OptionsWindowOpen || _hud.BagsWindowOpen || _hud.CharacterWindowOpen
                || _hud.PendingDestroy is not null
                || _hud.DraggingItem is not null || _lootOpen || _npcOpen || _hud.SpellbookOpen
                || _hud.DraggingSpell is not null || _hud.QuestLogOpen
                || _hud.PendingAbandon is not null
                || _hud.DialogQuest is not null || _deathOpen || _hud.TalentsOpen || _hud.PendingRespec
                || _hud.ChatTyping
                || _hud.PlayerMenuFor is not null || _duelQuestionOpen || _duelCountdownOpen
                || _duelWarningOpen || _chatOpen;
            if (!anyWindow)
            {
                // With nothing open the world keeps the mouse even over an overlay, since overlays
                // take no input.
                return false;
            }

            // WantCaptureMouse is read from the renderer's ImGui state, so the renderer is
            // activated first; ImGui sets it while the cursor is over one of its windows.
            _renderer.Activate();
            return ImGui.GetIO().WantCaptureMouse;
        }
    }

    // ----- overlays in the world --------------------------------------------

    /// <summary>
    /// Every name over a head, drawn once per frame.
    /// </summary>
    private static void HeadLabels(IWorld world, Func<Vector3, Vector2?> toScreen, Vector3 eye)
    {
        // The background list draws under every ImGui window, so open windows cover the names.
        var draw = ImGui.GetBackgroundDrawList();

        // A head stands higher over a player than over anything else.
        foreach (var entity in world.Entities)
        {
            // Distance is measured from eye: with a limit of 45, an entity 50 units away gets no
            // label.
            if (Vector3.Distance(eye, entity.Position) > LabelDistance)
            {
                continue;
            }

            var isPlayer = entity.Kind == EntityKind.Player;
            var head = entity.Position + new Vector3(0, isPlayer ? 2.55f : 1.85f, 0);
            // A head with no screen position is skipped.
            if (toScreen(head) is not { } screen)
            {
                continue;
            }

            // The label text and its colour both come from HudController, which also knows the
            // local player's id.
            var text = HudController.HeadLabel(entity, world.LocalPlayerId);
            var size = ImGui.CalcTextSize(text);
            // Centred horizontally on the head point and lifted by the text's full height so its
            // bottom edge rests there: a 60×13 label at (400, 300) starts at (370, 287).
            var at = screen - new Vector2(size.X / 2f, size.Y);
            // A dark copy one pixel down and to the right acts as a drop shadow under the coloured
            // text.
            draw.AddText(at + Vector2.One,
                ImGui.GetColorU32(new Vector4(0f, 0f, 0f, 0.8f)), text);
            var ink = HudController.NameColor(world, entity);
            // A dead entity's name is drawn at half opacity.
            draw.AddText(at,
                ImGui.GetColorU32(new Vector4(ink.R, ink.G, ink.B, entity.IsDead ? 0.5f : 1f)),
                text);

            // The quest giver's mark rides above the name.
            if (entity.Kind == EntityKind.Npc)
            {
                var marker = world.MarkerOf(entity.Id);
                if (marker != QuestMarker.None)
                {
                    var glyph = QuestText.MarkerGlyph(marker);
                    const float glyphScale = 2.2f;
                    var glyphSize = ImGui.CalcTextSize(glyph) * glyphScale;
                    // The glyph is drawn at 2.2 times the font size, centred over the name and
                    // resting on the name's top edge; its shadow sits 1.5 pixels down and to the
                    // right.
                    var glyphAt = at + new Vector2((size.X - glyphSize.X) / 2f, -glyphSize.Y);
                    var paint = HudController.MarkerColor(marker);
                    draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * glyphScale,
                        glyphAt + new Vector2(1.5f, 1.5f),
                        ImGui.GetColorU32(new Vector4(0f, 0f, 0f, 0.85f)), glyph);
                    draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * glyphScale, glyphAt,
                        ImGui.GetColorU32(new Vector4(paint.R, paint.G, paint.B, 1f)), glyph);
                }
            }
        }
    }

    /// <summary>
    /// Top-centre frame for the current target: name and flag, a second line, the health bar, a
    /// cast bar while it casts, then detail lines with each aura line tinted by whether the aura is
    /// harmful.
    /// </summary>
    private void TargetFrame(IWorld world)
    {
        // No target id means no frame.
        if (world.TargetId is not { } id)
        {
            return;
        }

        var target = world.Entities.FirstOrDefault(entity => entity.Id == id);
        // An id with no matching entity leaves the default value, whose Id is not positive, so
        // nothing is drawn.
        if (target.Id <= 0)
        {
            return;
        }

        // The code reads lines[0] to lines[2]: name, second line and the health bar's caption.
        var lines = HudController.TargetLines(world, target);
        var ink = HudController.NameColor(world, target);
        var display = ImGui.GetIO().DisplaySize;
        // Pivot (0.5, 0) anchors the window's top centre at the middle of the screen, 12 pixels
        // down; its width is held between 220 and 400.
        ImGui.SetNextWindowPos(new Vector2(display.X / 2f, 12), ImGuiCond.Always, new Vector2(0.5f, 0f));
        ImGui.SetNextWindowSizeConstraints(new Vector2(220, 0), new Vector2(400, 400));

        Widgets.Begin("###target", Overlay);
        Widgets.TextColored(new Vector4(ink.R, ink.G, ink.B, 1f), lines[0]);
        // A flag text puts the red PvP mark on the same row as the name.
        if (HudController.TargetFlagText(target) is { } flag)
        {
            ImGui.SameLine();
            PvpFlagIcon(flag);
        }

        Widgets.TextColored(new Vector4(ink.R, ink.G, ink.B, 1f), lines[1]);
        Bar(target.HealthFraction, new Vector2(200, 0), lines[2], new Vector4(0.8f, 0.2f, 0.2f, 1f));

        if (target.IsCasting)
        {
            Bar(target.CastProgress, new Vector2(200, 0),
                HudController.CastText(target, _hud.Content), CastFill);
        }

        if (_hud.Content is { } content)
        {
            var detail = HudController.TargetDetailLines(world, content);
            var first = detail.Count - world.TargetAuras.Count;
            for (var i = 0; i < detail.Count; i++)
            {
                // Lines before the aura lines are plain grey; aura lines are red when harmful,
                // green otherwise.
                var color = i < first
                    ? new Vector4(0.85f, 0.85f, 0.85f, 1f)
                    : world.TargetAuras[i - first].Harmful
                        ? new Vector4(1f, 0.45f, 0.4f, 1f)
                        : new Vector4(0.5f, 0.95f, 0.5f, 1f);
                Colored(color, detail[i]);
            }
        }

        ImGui.End();
    }

    /// <summary>
    /// Player frame, top left: your character is never the entity under the
    /// cursor, so nothing else reports its health, level or class.
    /// </summary>
    private void PlayerFrame(IWorld world)
    {
        // lines is name, second line, health caption and, when present, a fourth entry that is the
        // PvP flag text; an empty list means there is no frame to draw.
        var lines = HudController.PlayerFrameLines(world, _hud.OwnName);
        if (lines.Count == 0)
        {
            return;
        }

        // Faction 0 shows the name in white, any other in friendly blue.
        var ink = world.Faction == 0 ? HudController.White : HudController.FriendlyBlue;
        ImGui.SetNextWindowPos(new Vector2(12, 12), ImGuiCond.Always);
        ImGui.SetNextWindowSizeConstraints(new Vector2(200, 0), new Vector2(320, 200));

        Widgets.Begin("###playerframe", Overlay);
        Widgets.TextColored(new Vector4(ink.R, ink.G, ink.B, 1f), lines[0]);
        if (lines.Count > 3)
        {
            ImGui.SameLine();
            PvpFlagIcon(lines[3]);
        }

        Widgets.Text(lines[1]);
        // The local entity is looked up for its health; with no local id or no match, the bar
        // shows empty.
        var self = world.LocalPlayerId is { } me
            ? world.Entities.FirstOrDefault(entity => entity.Id == me) : default;
        Bar(self.Id > 0 ? self.HealthFraction : 0, new Vector2(180, 0), lines[2],
            new Vector4(0.2f, 0.7f, 0.25f, 1f));
        ImGui.End();
    }

    /// <summary>
    /// Companion frame, just under the player frame: its name, health and
    /// the state lines that follow.
    /// </summary>
    private void CompanionFrame(IWorld world)
    {
        // lines[0] is the name; lines[1] and lines[2] are the second line and the health caption,
        // shown only when lines[1] is not empty; anything from index 3 on is a state line.
        var lines = HudController.CompanionFrameLines(world);
        if (lines.Count == 0)
        {
            return;
        }

        var ink = HudController.FriendlyBlue;
        // Placed 110 pixels down, under the player frame that starts at 12.
        ImGui.SetNextWindowPos(new Vector2(12, 110), ImGuiCond.Always);
        ImGui.SetNextWindowSizeConstraints(new Vector2(200, 0), new Vector2(320, 200));

        Widgets.Begin("###companionframe", Overlay);
        Widgets.TextColored(new Vector4(ink.R, ink.G, ink.B, 1f), lines[0]);
        if (lines[1].Length > 0)
        {
            Widgets.Text(lines[1]);
            Bar(HudController.CompanionFrameHealth(world), new Vector2(180, 0), lines[2],
                new Vector4(0.2f, 0.7f, 0.25f, 1f));
        }

        // The remaining state lines, a downed one in red.
        for (var i = 3; i < lines.Count; i++)
        {
            Colored(lines[i] == "Down"
                    ? new Vector4(1f, 0.45f, 0.4f, 1f)
                    : new Vector4(0.8f, 0.8f, 0.8f, 1f), lines[i]);
        }

        ImGui.End();
    }

    // ----- windows -----------------------------------------------------------

    /// <summary>
    /// A small red hand-drawn mark beside a name that is flagged for player
    /// combat, with the flag's text as its tooltip.
    /// </summary>
    private static void PvpFlagIcon(string tooltip)
    {
        // The mark is drawn at the cursor position, and a 14-pixel Dummy then reserves that space
        // so the layout and the hover test treat it as an item.
        var origin = ImGui.GetCursorScreenPos();
        const float size = 14f;
        ImGui.Dummy(new Vector2(size, size));

        var red = HudController.HostileRed;
        var ink = ImGui.GetColorU32(new Vector4(red.R, red.G, red.B, 1f));
        var draw = ImGui.GetWindowDrawList();
        // Four 2-pixel strokes inside the 14-pixel square: the two diagonals, then one short
        // stroke across each lower corner.
        draw.AddLine(origin + new Vector2(2, 2), origin + new Vector2(12, 12), ink, 2f);
        draw.AddLine(origin + new Vector2(12, 2), origin + new Vector2(2, 12), ink, 2f);
        draw.AddLine(origin + new Vector2(8, 12), origin + new Vector2(12, 8), ink, 2f);
        draw.AddLine(origin + new Vector2(2, 8), origin + new Vector2(6, 12), ink, 2f);

        // IsItemHovered here refers to the Dummy just submitted.
        if (ImGui.IsItemHovered())
        {
            Widgets.SetTooltip(tooltip);
        }
    }

    /// <summary>
    /// A column of the player's own aura lines above the action bar, harmful ones red, helpful ones
    /// green.
    /// </summary>
    private void BuffRow(IWorld world, Vector2 display)
    {
        // Nothing is drawn without content or without any aura.
        if (_hud.Content is not { } content || world.OwnAuras.Count == 0)
        {
            return;
        }

        var lines = HudController.BuffLines(world, content);
        var first = HudController.SlotRect(HudController.TopRowFirstSlot, display).Item1;
        // Pivot (0.5, 1) hangs the column's bottom centre 76 pixels above the top action row,
        // clear of the cast bar at 40 and the resource bar at 4.
        ImGui.SetNextWindowPos(new Vector2(display.X / 2f, first.Y - 76), ImGuiCond.Always, new Vector2(0.5f, 1f));

        Widgets.Begin("###buffs", Overlay);
        for (var i = 0; i < lines.Count; i++)
        {
            // The colour of line i comes from OwnAuras[i], so lines and auras are paired by
            // position.
            Colored(world.OwnAuras[i].Harmful
                    ? new Vector4(1f, 0.45f, 0.4f, 1f)
                    : new Vector4(0.5f, 0.95f, 0.5f, 1f), lines[i]);
        }

        ImGui.End();
    }

    private static void XpBar(IWorld world, Vector2 display)
    {
        if (world.Sheet is not { } sheet)
        {
            return;
        }

        // At most 600 wide, keeping 20 pixels spare on each side of a narrow screen: an 800-wide
        // display gives 600, a 500-wide one 460.
        var width = MathF.Min(600, display.X - 40);
        // Bottom-centred, 2 pixels above the screen's lower edge.
        ImGui.SetNextWindowPos(new Vector2(display.X / 2f, display.Y - 2), ImGuiCond.Always, new Vector2(0.5f, 1f));

        Widgets.Begin("###xp", Overlay);
        Bar(HudController.XpFraction(sheet), new Vector2(width, 0), HudController.XpText(sheet), XpFill);
        ImGui.End();
    }

    /// <summary>
    /// Paints the action keys straight onto the background list rather than as widgets: each slot
    /// gets its fill, ability name, cooldown veil and seconds, border, key label, and a tooltip
    /// found by testing the mouse against its rectangle by hand. The carried ability card and the
    /// resource bar follow.
    /// </summary>
    private void ActionBar(IWorld world, Vector2 display)
    {
        var slots = world.ActionBar;
        // A bar with no ability in any slot is not drawn at all, resource bar included.
        if (slots.All(slot => slot.Ability is null))
        {
            return;
        }

        var clock = world.AbilityClock;
        var global = world.GlobalCooldown;
        // The first top-row slot's top-left and slot 12's bottom-right give the bar's span; the
        // resource bar is half of it.
        var first = HudController.SlotRect(HudController.TopRowFirstSlot, display).Item1;
        var last = HudController.SlotRect(12, display).Item2;
        var width = last.X - first.X;

        var draw = ImGui.GetBackgroundDrawList();
        var well = ImGui.GetColorU32(new Vector4(0.08f, 0.08f, 0.1f, 0.7f));
        var known = ImGui.GetColorU32(new Vector4(0.25f, 0.3f, 0.4f, 0.95f));
        var edge = ImGui.GetColorU32(new Vector4(0.5f, 0.5f, 0.55f, 1f));
        var lit = ImGui.GetColorU32(new Vector4(1f, 0.9f, 0.4f, 1f));
        var veil = ImGui.GetColorU32(new Vector4(0f, 0f, 0f, 0.72f));

        foreach (var slot in slots)
        {
            var (topLeft, bottomRight) = HudController.SlotRect(slot.Key, display);
            // A learned ability gets the lighter fill; an empty or unlearned slot gets the dark
            // well.
            draw.AddRectFilled(topLeft, bottomRight, slot.Ability is not null && slot.Learned ? known : well);

            // The slot an ability is being dragged from shows only a highlighted outline: no name,
            // veil, key label or tooltip.
            if (_hud.DraggingSlot == slot.Key)
            {
                draw.AddRect(topLeft, bottomRight, lit, 0f, ImDrawFlags.None, 2f);
                continue;
            }

            if (slot.Ability is { } ability)
            {
                // A slot stops paying for the shared timer once its own one
                // runs past it, so the veil shows the one that is longer.
                var veiled = slot.Cooldown.Remaining(clock);
                var ticks = slot.Cooldown.TicksLeft(clock);
                // With 10 own ticks left against 25 global ticks, the global timer is longer and
                // its Remaining fraction is used; with 60 against 25 the slot keeps its own.
                if (ability.TriggersGlobalCooldown && global.TicksLeft(clock) > ticks)
                {
                    veiled = global.Remaining(clock);
                }

                // An unlearned ability's name is drawn grey.
                var ink = slot.Learned
                    ? new Vector4(1, 1, 1, 1)
                    : new Vector4(0.55f, 0.55f, 0.55f, 1);

                // A long name takes two rows rather than being cut off.
                var lines = NameLines(ability.Name, KeySize - 6);
                var line = ImGui.GetTextLineHeight();
                // Vertically centres the rows in the key, then shifts them 4 pixels down: with
                // 13-pixel lines, two rows start at top + (56 − 26) / 2 + 4 = top + 19.
                var firstLine = topLeft.Y + (KeySize - lines.Length * line) / 2f + 4;
                for (var i = 0; i < lines.Length; i++)
                {
                    var size = ImGui.CalcTextSize(lines[i]);
                    draw.AddText(
                        new Vector2(topLeft.X + (KeySize - size.X) / 2f, firstLine + i * line),
                        ImGui.GetColorU32(ink), lines[i]);
                }

                // veiled is used as the share of the key still covered, as a veil from the top
                // edge KeySize × veiled tall: 0.5 covers the upper 28 pixels.
                if (veiled > 0)
                {
                    draw.AddRectFilled(topLeft, new Vector2(bottomRight.X, topLeft.Y + KeySize * veiled), veil);
                }

                // Seconds appear only while the slot's own cooldown outlasts the global one, so
                // the short shared timer never shows a number.
                if (slot.Cooldown.IsRunning(clock) && slot.Cooldown.TicksLeft(clock) > global.TicksLeft(clock))
                {
                    // Ticks are divided by 20 to give seconds: 65 ticks left is 3.25 and shows as
                    // "3" in the key's bottom-right corner.
                    var seconds = (slot.Cooldown.TicksLeft(clock) / 20.0)
                        .ToString("0", CultureInfo.InvariantCulture);
                    var size = ImGui.CalcTextSize(seconds);
                    draw.AddText(bottomRight - size - new Vector2(4, 2),
                        ImGui.GetColorU32(new Vector4(1, 0.85f, 0.3f, 1f)), seconds);
                }
            }

            // A lit slot (per HudController.IsLit) gets a 3-pixel gold border, any other a 1-pixel
            // grey one.
            draw.AddRect(topLeft, bottomRight, _hud.IsLit(slot) ? lit : edge,
                0f, ImDrawFlags.None, _hud.IsLit(slot) ? 3f : 1f);
            // The key label goes in the top-left corner, shortened by KeyLabel.
            draw.AddText(topLeft + new Vector2(3, 1),
                ImGui.GetColorU32(new Vector4(0.8f, 0.8f, 0.8f, 1f)), KeyLabel(slot.Key));

            var mouse = ImGui.GetIO().MousePos;
            // The background list has no hover test, so the mouse is compared with the slot
            // rectangle by hand, open on the right and bottom so two neighbouring keys never both
            // match; no tooltip shows while an ability is carried.
            if (slot.Ability is { } inSlot && _hud.DraggingSlot is null
                && mouse.X >= topLeft.X && mouse.X < bottomRight.X
                && mouse.Y >= topLeft.Y && mouse.Y < bottomRight.Y)
            {
                ImGui.BeginTooltip();
                // The rank count comes from the content's ability entry, or 1 when there is no
                // content or no such entry.
                var terms = AbilityText.Tooltip(inSlot, slot.Rank,
                    _hud.Content?.AbilityByNumber(slot.Number)?.RankCount ?? 1, world.Resource?.Name);
                foreach (var line in terms)
                {
                    ImGui.TextUnformatted(line);
                }

                ImGui.EndTooltip();
            }
        }

        // Dragging an ability keeps its name under the cursor.
        if (_hud.DraggingSlot is { } dragging)
        {
            // Slot keys count from one and the list from zero, so key k is slots[k − 1].
            var carried = slots[dragging - 1].Ability;
            if (carried is not null)
            {
                var mouse = ImGui.GetIO().MousePos;
                var half = new Vector2(KeySize / 2f, KeySize / 2f);
                // The foreground list puts the carried card over every window.
                var cursor = ImGui.GetForegroundDrawList();
                cursor.AddRectFilled(mouse - half, mouse + half,
                    ImGui.GetColorU32(new Vector4(0.25f, 0.3f, 0.4f, 0.8f)));
                cursor.AddRect(mouse - half, mouse + half, lit);
                var size = ImGui.CalcTextSize(carried.Name);
                cursor.AddText(mouse - size / 2f, ImGui.GetColorU32(new Vector4(1, 1, 1, 1)), carried.Name);
            }
        }

        // The resource bar, above the action bar.
        if (world.Resource is { } resource)
        {
            // Bottom-centred 4 pixels above the top action row.
            ImGui.SetNextWindowPos(new Vector2(display.X / 2f, first.Y - 4), ImGuiCond.Always, new Vector2(0.5f, 1f));
            Widgets.Begin("###resource", Overlay);
            var ink = HudController.ResourceColor(resource.Name);
            // A zero maximum gives an empty bar rather than a division by zero.
            Bar(resource.Max > 0 ? (float)resource.Value / resource.Max : 0,
                new Vector2(width * 0.5f, 0), HudController.ResourceText(resource),
                new Vector4(ink.R, ink.G, ink.B, 1f));
            ImGui.End();
        }
    }

    private void CastBar(IWorld world, Vector2 display)
    {
        // A bar appears only when OwnCast finds a cast by the local player.
        if (HudController.OwnCast(world) is not { } own)
        {
            return;
        }

        var action = HudController.SlotRect(HudController.TopRowFirstSlot, display).Item1;
        // 40 pixels above the top action row, between the resource bar and the buff column.
        ImGui.SetNextWindowPos(new Vector2(display.X / 2f, action.Y - 40), ImGuiCond.Always, new Vector2(0.5f, 1f));

        Widgets.Begin("###castbar", Overlay);
        Bar(own.CastProgress, new Vector2(260, 0),
            HudController.CastText(own, _hud.Content), CastFill);
        ImGui.End();
    }

    private static void Bar(float fraction, Vector2 size, string text, Vector4 fill)
    {
        // PlotHistogram is the style colour ImGui uses for a progress bar's fill; it is pushed for
        // this bar alone and popped straight after.
        ImGui.PushStyleColor(ImGuiCol.PlotHistogram, fill);
        // An empty overlay string keeps ImGui from printing its own percentage.
        ImGui.ProgressBar(fraction, size, string.Empty);
        ImGui.PopStyleColor();

        var textSize = ImGui.CalcTextSize(text);
        // The caption is centred on the rectangle of the bar just drawn and painted on the
        // window's draw list, so it sits over the fill.
        var at = HudController.CenteredText(ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), textSize);
        ImGui.GetWindowDrawList().AddText(at, ImGui.GetColorU32(ImGuiCol.Text), text);
    }

    /// <summary>
    /// The rise-and-fade numbers over whoever was hit, in the sizes and
    /// colours their styles give them.
    /// </summary>
    private void CombatTexts(IWorld world, Func<Vector3, Vector2?> toScreen)
    {
        // Nothing to draw while the combat text list is empty.
        var texts = _hud.CombatText.Texts;
        if (texts.Count == 0)
        {
            return;
        }

        var draw = ImGui.GetForegroundDrawList();
        var font = ImGui.GetFont();

        foreach (var text in texts)
        {
            // A text whose entity is not found is skipped this frame; this method does not remove
            // it.
            var target = world.Entities.FirstOrDefault(entity => entity.Id == text.EntityId);
            if (target.Id <= 0)
            {
                continue;
            }

            // Numbers start higher than the name labels: 2.9 over a player and 2.2 over anything
            // else, against 2.55 and 1.85 for names.
            var head = target.Position
                + new Vector3(0, target.Kind == EntityKind.Player ? 2.9f : 2.2f, 0);
            if (toScreen(head) is not { } screen)
            {
                continue;
            }

            // The style (scale, colour, bold) is looked up by the text's kind.
            var style = CombatText.Styles[text.Kind];
            var size = ImGui.GetFontSize() * style.Scale;
            var measure = ImGui.CalcTextSize(text.Text) * style.Scale;
            // Centred on the head point, moved sideways by the lane's offset and lifted by the
            // rise: a 40-pixel-wide number with a lane offset of 20 starts right at the head's x.
            var at = new Vector2(
                screen.X - measure.X / 2f + CombatText.LaneOffset(text.Lane),
                screen.Y - measure.Y - CombatText.Rise(text));

            // Alpha fades shadow and text together, the shadow held at 85% of the text's opacity.
            var shadow = ImGui.GetColorU32(new Vector4(0, 0, 0, 0.85f * CombatText.Alpha(text)));
            var ink = ImGui.GetColorU32(new Vector4(style.Color.R, style.Color.G, style.Color.B, CombatText.Alpha(text)));
            draw.AddText(font, size, at + new Vector2(1.5f, 1.5f), shadow, text.Text);
            draw.AddText(font, size, at, ink, text.Text);
            if (style.Bold)
            {
                // A second stroke a unit to the side, the way a bold face is
                // drawn when the font has only one weight.
                draw.AddText(font, size, at + new Vector2(1f, 0f), ink, text.Text);
            }
        }
    }

    private void OptionsWindow(Vector2 display)
    {
        if (!_hud.OptionsWindowOpen)
        {
            return;
        }

        // FirstUseEver places it once, after which the player may move it; NoSavedSettings keeps
        // the position from being stored.
        ImGui.SetNextWindowPos(new Vector2(20, display.Y * 0.3f), ImGuiCond.FirstUseEver);
        Widgets.Begin("Options (O)###options",
            ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings);

        var autoTarget = _hud.AutoTargetNext;
        // The checkbox edits a local copy, which is written back to HudController only when ImGui
        // reports a change.
        if (Widgets.Checkbox("Target the next attacker", ref autoTarget))
        {
            _hud.AutoTargetNext = autoTarget;
        }

        Widgets.TextDisabled("When your target dies and mobs are still attacking you,");
        Widgets.TextDisabled("target the nearest of them and keep attacking.");

        var autoLoot = _hud.AutoLoot;
        if (Widgets.Checkbox("Auto-loot", ref autoLoot))
        {
            _hud.AutoLoot = autoLoot;
        }

        Widgets.TextDisabled("Right-click a corpse to take everything at once.");
        Widgets.TextDisabled("(Shift + right-click always does.)");

        if (Widgets.Button("Close"))
        {
            // Close uses the same toggle that opens the window.
            _hud.ToggleOptionsWindow();
        }

        ImGui.End();
    }

    /// <summary>The spirit screen: release, the wait for the automatic return, and a raise offer to answer.</summary>
    private void DeathWindow(IWorld world, Vector2 display)
    {
        // Recorded before the early return, so WantsMouse stops counting this window as soon as
        // Death clears.
        _deathOpen = world.Death is not null;
        if (world.Death is not { } death)
        {
            return;
        }

        // Held at the screen's centre column, 30% down, every frame.
        ImGui.SetNextWindowPos(new Vector2(display.X * 0.5f, display.Y * 0.3f), ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        Widgets.Begin("You died###death", InputWindow);
        // The release button stays visible but inactive while CanRelease is false; its label comes
        // from DeathText.
        Widgets.BeginDisabled(!death.CanRelease);
        if (Widgets.Button(DeathText.ReleaseButton(death)))
        {
            HudController.Release(world);
        }

        Widgets.EndDisabled();
        Widgets.Text(DeathText.AutoReturn(death));
        // The offer line and its two buttons appear only while a raise is offered; ### gives each
        // button a fixed id apart from its label.
        if (death.RaiseOffered)
        {
            Widgets.Text(DeathText.Offer(HudController.RaiserName(world, death)));
            if (Widgets.Button("Accept###raiseyes"))
            {
                HudController.AnswerRaise(world, true);
            }

            ImGui.SameLine();
            if (Widgets.Button("Decline###raiseno"))
            {
                HudController.AnswerRaise(world, false);
            }
        }

        ImGui.End();
    }

    /// <summary>
    /// The open corpse's contents: a list of names to click, or take all.
    /// </summary>
    private void LootWindow(IWorld world, Vector2 display)
    {
        // Tracks the world's open corpse even on a frame where content is missing and the window
        // is skipped.
        _lootOpen = world.OpenLoot is not null;
        if (world.OpenLoot is not { } loot || _hud.Content is not { } content)
        {
            return;
        }

        ImGui.SetNextWindowPos(new Vector2(display.X * 0.3f, display.Y * 0.35f), ImGuiCond.FirstUseEver,
            new Vector2(0.5f, 0.5f));

        Widgets.Begin("Loot###loot", InputWindow);

        // Coin is taken by asking for index −1; the button shows only when the corpse holds money.
        if (loot.Money > 0 && Widgets.Button(ItemText.Money(loot.Money) + "###coins"))
        {
            world.TakeLoot(loot.CorpseId, -1);
        }

        foreach (var item in loot.Items)
        {
            var def = content.ItemByNumber(item.Item);
            // An unknown item is drawn white; the colour is pushed before the button and popped
            // after, so the hover test below still refers to the button.
            ImGui.PushStyleColor(ImGuiCol.Text,
                def is null ? Vector4.One : QualityColor(def.Quality));
            var name = ItemText.StackName(content, new ItemStack(item.Item, item.Count));
            // The id after ### comes from the item's index, so two stacks with the same name stay
            // separate buttons.
            if (Widgets.Button(string.Create(CultureInfo.InvariantCulture, $"{name}###loot{item.Index}")))
            {
                world.TakeLoot(loot.CorpseId, item.Index);
            }

            ImGui.PopStyleColor();
            if (def is not null && ImGui.IsItemHovered())
            {
                ImGui.BeginTooltip();
                var text = ItemText.Tooltip(def);
                // The tooltip's first line is the item's name in its quality colour; the rest are
                // plain.
                Colored(QualityColor(def.Quality), text[0]);
                foreach (var line in text.Skip(1))
                {
                    ImGui.TextUnformatted(line);
                }

                ImGui.EndTooltip();
            }
        }

        ImGui.Separator();
        if (Widgets.Button("Take all"))
        {
            // Take all and Close both act on the world directly and hold no state here.
            world.TakeAllLoot(loot.CorpseId);
        }

        ImGui.SameLine();
        if (Widgets.Button("Close"))
        {
            world.CloseLoot();
        }

        ImGui.End();
    }

    /// <summary>
    /// Pushes a text colour for exactly one line and pops it, leaving the style stack as it was.
    /// </summary>
    private static void Colored(Vector4 color, string text)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, color);
        ImGui.TextUnformatted(text);
        ImGui.PopStyleColor();
    }

    /// <summary>A key's label with its modifiers shortened to fit a slot's
    /// corner.</summary>
    private string KeyLabel(int slot) => _hud.Keys.Label(slot)
        .Replace("Shift+", "S", StringComparison.Ordinal)
        .Replace("Ctrl+", "C", StringComparison.Ordinal);

    /// <summary>
    /// A name in a slot, broken over two lines when it does not fit one;
    /// each of the first two words is shortened until it fits.
    /// </summary>
    private static string[] NameLines(string name, float width)
    {
        // A name that fits the width comes back as its only row.
        if (ImGui.CalcTextSize(name).X <= width)
        {
            return [name];
        }

        // Otherwise only the first two words are kept, one per row; a third or later word is not
        // shown.
        return name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(word =>
            {
                var shown = word;
                // Each pass drops the last two characters and appends a dot, a net one shorter:
                // "Fireball" becomes "Firebal.", then "Fireba.", until it fits or one character is
                // left.
                while (shown.Length > 1 && ImGui.CalcTextSize(shown).X > width)
                {
                    shown = shown[..^2] + ".";
                }

                return shown;
            })
            .ToArray();
    }

    /// <summary>
    /// A large red message centred across the screen 20% down, at 1.6 times the font size over a
    /// dark shadow, shown while HudController holds refusal text.
    /// </summary>
    private void Refusal(Vector2 display)
    {
        if (_hud.RefusalText is not { } refusal)
        {
            return;
        }

        var draw = ImGui.GetForegroundDrawList();
        const float scale = 1.6f;
        // Measured at the drawn scale so the centring matches what is painted.
        var size = ImGui.CalcTextSize(refusal) * scale;
        var origin = new Vector2((display.X - size.X) / 2f, display.Y * 0.2f);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale,
            origin + new Vector2(1.5f, 1.5f),
            ImGui.GetColorU32(new Vector4(0, 0, 0, 0.8f)), refusal);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale, origin,
            ImGui.GetColorU32(RefusalColor), refusal);
    }

    /// <summary>
    /// An NPC's window: its greeting, the quests it has, each marked in the
    /// colour of its standing, then what it sells with buy-back, and what it
    /// teaches.
    /// </summary>
    private void NpcWindow(IWorld world, Vector2 display)
    {
        // Tracks the world's open NPC even on a frame where content is missing and the window is
        // skipped.
        _npcOpen = world.OpenNpc is not null;
        if (world.OpenNpc is not { } window || _hud.Content is not { } content)
        {
            return;
        }

        ImGui.SetNextWindowPos(new Vector2(display.X * 0.3f, display.Y * 0.4f), ImGuiCond.FirstUseEver,
            new Vector2(0.5f, 0.5f));

        // The title shows the NPC's name while the id after ### stays fixed, so every NPC uses the
        // one window.
        Widgets.Begin($"{window.Npc.Name}###npc", InputWindow);

        // The greeting wraps at 24 font sizes wide.
        ImGui.PushTextWrapPos(ImGui.GetFontSize() * 24f);
        ImGui.TextUnformatted(window.Npc.Greeting);
        ImGui.PopTextWrapPos();
        ImGui.Separator();

        var mine = world.NpcQuests;
        foreach (var listing in mine)
        {
            var def = content.QuestByNumber(listing.Quest);
            if (def is null)
            {
                continue;
            }

            // The standing picks the marker colour, the same one drawn over heads; any standing
            // not listed falls back to Available.
            var marker = listing.Standing switch
            {
                QuestStanding.Ready => QuestMarker.ReadyToTurnIn,
                QuestStanding.InProgress => QuestMarker.InProgress,
                QuestStanding.AvailableLow => QuestMarker.AvailableLow,
                _ => QuestMarker.Available
            };
            var paint = HudController.MarkerColor(marker);
            Colored(new Vector4(paint.R, paint.G, paint.B, 1f),
                HudController.StandingGlyph(listing.Standing));
            ImGui.SameLine();

            // A row is highlighted while its quest is the one open in the quest dialog; clicking
            // opens that quest there.
            if (Widgets.Selectable(string.Create(CultureInfo.InvariantCulture, $"{def.Name}###npcquest{listing.Quest}"),
                    _hud.DialogQuest == listing.Quest))
            {
                _hud.OpenQuestDialog(listing.Quest);
            }
        }

        if (mine.Count > 0)
        {
            ImGui.Separator();
        }

        if (world.Vendor is { } vendor)
        {
            // Without an inventory the purse counts as zero, so every price shows in red.
            var coin = world.Inventory?.Money ?? 0;
            foreach (var good in vendor.Goods)
            {
                var def = content.ItemByNumber(good.Item);
                // Buy asks for one of the entry; the button id uses the vendor entry, so two goods
                // of the same item stay apart.
                if (Widgets.Button(string.Create(CultureInfo.InvariantCulture, $"Buy###buy{good.Entry}")))
                {
                    world.Buy(good.Entry, 1);
                }

                ImGui.SameLine();
                Colored(def is null ? Vector4.One : QualityColor(def.Quality), def?.Name ?? "?");
                if (def is not null && ImGui.IsItemHovered())
                {
                    ItemTooltip(def);
                }

                ImGui.SameLine();
                // A price is drawn red when the purse holds less than it.
                Colored(coin >= good.Price ? new Vector4(0.9f, 0.9f, 0.9f, 1f) : RefusalColor,
                    ItemText.Money(good.Price));
            }

            ImGui.Separator();
            if (vendor.Buyback.Count == 0)
            {
                ImGui.TextUnformatted("Buy back: nothing sold yet.");
            }
            else
            {
                ImGui.TextUnformatted("Buy back:");
                // Buy back is addressed by position in the list, and the button id uses that
                // position too.
                for (var i = 0; i < vendor.Buyback.Count; i++)
                {
                    var entry = vendor.Buyback[i];
                    if (Widgets.Button(string.Create(CultureInfo.InvariantCulture, $"Buy back###back{i}")))
                    {
                        world.BuyBack(i);
                    }

                    ImGui.SameLine();
                    ImGui.TextUnformatted(
                        ItemText.StackName(content, new ItemStack(entry.Item, entry.Count)) + "  "
                        + ItemText.Money(entry.Price));
                }
            }

            ImGui.Separator();
            Widgets.TextDisabled("Right-click an item in your bags (B) to sell it.");
        }

        if (world.Trainer is { } trainer)
        {
            // A trainer of another class shows its line but still lists its rows.
            if (!trainer.TeachesYou)
            {
                ImGui.TextUnformatted(trainer.WrongClassLine);
            }

            foreach (var row in trainer.Rows)
            {
                var ability = content.AbilityByNumber(row.Ability);
                // The row's rank of the ability gives its name here and its tooltip below.
                var name = AbilityText.NameWithRank(ability.AtRank(row.Rank), row.Rank, ability.RankCount);
                switch (row.State)
                {
                    case TrainingState.Known:
                        // A known rank is greyed out with no button.
                        Widgets.TextDisabled(name + "  (known)");
                        break;
                    case TrainingState.Learnable:
                        // A learnable rank gets a Learn button whose id joins ability and rank, so
                        // ranks of one ability stay apart.
                        if (Widgets.Button(string.Create(CultureInfo.InvariantCulture, $"Learn###learn{row.Ability}_{row.Rank}")))
                        {
                            world.Learn(row.Ability, row.Rank);
                        }

                        ImGui.SameLine();
                        ImGui.TextUnformatted(name + "  " + ItemText.Money(row.Price));
                        break;
                    default:
                        // Any other state is greyed with the level it needs and its price.
                        Widgets.TextDisabled(string.Create(CultureInfo.InvariantCulture,
                            $"{name}  (level {row.Level})  {ItemText.Money(row.Price)}"));
                        break;
                }

                // The hover test covers the last item of the row: the greyed text, or for a
                // learnable rank the name and price after its button.
                if (ImGui.IsItemHovered())
                {
                    ImGui.BeginTooltip();
                    foreach (var line in AbilityText.Tooltip(ability.AtRank(row.Rank), row.Rank,
                                 ability.RankCount, world.Resource?.Name))
                    {
                        ImGui.TextUnformatted(line);
                    }

                    ImGui.EndTooltip();
                }
            }

            // A trainer of your own class also offers to reset your talents.
            if (trainer.TeachesYou && world.Talents is { } talents)
            {
                ImGui.Separator();
                if (Widgets.Button(TalentText.RespecButton(talents.RespecPrice, talents.RespecKind) + "###respec"))
                {
                    _hud.AskRespec();
                }
            }
        }

        ImGui.Separator();
        if (Widgets.Button("Close###closenpc"))
        {
            world.CloseNpc();
        }

        ImGui.End();
    }

    /// <summary>
    /// One quest's page: its text for the current standing, its objectives
    /// and rewards, and the button that standing allows.
    /// </summary>
    private void QuestDialog(IWorld world, Vector2 display)
    {
        // Drawn only when a quest is open in the dialog, content is loaded, the quest is known and
        // HudController can tell its standing; failing any of these draws nothing.
        if (_hud.DialogQuest is not { } number || _hud.Content is not { } content
            || content.QuestByNumber(number) is not { } def
            || _hud.DialogStanding(world) is not { } standing)
        {
            return;
        }

        ImGui.SetNextWindowPos(new Vector2(display.X * 0.55f, display.Y * 0.4f), ImGuiCond.FirstUseEver,
            new Vector2(0.5f, 0.5f));
        // Three colours pushed before Begin give the window its parchment look; they are popped
        // after End, the count 3 matching the pushes.
        ImGui.PushStyleColor(ImGuiCol.WindowBg, Parchment);
        ImGui.PushStyleColor(ImGuiCol.Text, Ink);
        ImGui.PushStyleColor(ImGuiCol.TextDisabled, InkFaded);

        Widgets.Begin(def.Name + "###questdialog", InputWindow);

        ImGui.PushTextWrapPos(ImGui.GetFontSize() * 26f);
        // InProgress and Ready each have their own text; every other standing shows the offer.
        ImGui.TextUnformatted(standing switch
        {
            QuestStanding.InProgress => def.ProgressText,
            QuestStanding.Ready => def.DoneText,
            _ => def.OfferText
        });
        ImGui.PopTextWrapPos();
        if (standing == QuestStanding.AvailableLow)
        {
            Widgets.TextDisabled("This quest is far below your level.");
        }

        ImGui.Separator();
        if (def.Objectives.Count > 0)
        {
            ImGui.TextUnformatted("Objectives:");
            // Objectives are worked out from this quest's log entry and the inventory; met ones
            // are greyed.
            foreach (var line in QuestText.Objectives(content, def, world.QuestLog.Find(number),
                         world.Inventory))
            {
                if (line.Done)
                {
                    Widgets.TextDisabled("  " + line.Text);
                }
                else
                {
                    ImGui.TextUnformatted("  " + line.Text);
                }
            }
        }

        // Reward choices become selectable only when the quest is ready to hand in.
        QuestRewards(world, content, def, standing == QuestStanding.Ready);

        ImGui.Separator();
        // Accept for either available standing, Complete when ready, and for an InProgress quest
        // only Back.
        if (standing is QuestStanding.Available or QuestStanding.AvailableLow)
        {
            if (Widgets.Button("Accept###acceptquest"))
            {
                _hud.AcceptDialogQuest(world);
            }

            ImGui.SameLine();
        }
        else if (standing == QuestStanding.Ready)
        {
            if (Widgets.Button("Complete###completequest"))
            {
                _hud.CompleteDialogQuest(world);
            }

            ImGui.SameLine();
        }

        if (Widgets.Button("Back###questback"))
        {
            _hud.CloseQuestDialog();
        }

        ImGui.End();
        ImGui.PopStyleColor(3);
    }

    /// <summary>
    /// What the quest is worth and, when the choice is open, the
    /// alternatives to pick from.
    /// </summary>
    private void QuestRewards(IWorld world, SimContent content, QuestDef def, bool choosing)
    {
        // Money rewards are computed for the local player's level, or for level 1 when the player
        // entity is not found.
        var level = world.LocalPlayerId is { } self
                && world.Entities.FirstOrDefault(entity => entity.Id == self) is var me && me.Id > 0
            ? me.Level : 1;
        var money = QuestText.Rewards(content, def, level);
        // With no money, no fixed items and no choices the section is left out, heading included.
        if (money.Length == 0 && def.RewardItems.Count == 0 && def.RewardChoices.Count == 0)
        {
            return;
        }

        ImGui.TextUnformatted("Rewards:");
        if (money.Length > 0)
        {
            ImGui.TextUnformatted("  " + money);
        }

        foreach (var reward in def.RewardItems)
        {
            RewardItem(content, reward);
        }

        if (def.RewardChoices.Count == 0)
        {
            return;
        }

        // The heading tells whether the pick is made now or at hand-in.
        ImGui.TextUnformatted(choosing ? "Choose one:" : "You will choose one of:");
        for (var i = 0; i < def.RewardChoices.Count; i++)
        {
            var reward = def.RewardChoices[i];
            if (!choosing)
            {
                RewardItem(content, reward);
                continue;
            }

            // Reward entries name items by id, turned into the content's item number both for the
            // lookup and for the stack shown.
            var item = content.ItemByNumber(content.ItemNumber(reward.ItemId));
            var line = ItemText.StackName(content, new ItemStack(content.ItemNumber(reward.ItemId),
                reward.Count));
            // The selected choice is the index stored in HudController; clicking another replaces
            // it.
            if (Widgets.Selectable(string.Create(CultureInfo.InvariantCulture, $"  {line}###reward{i}"),
                    _hud.ChosenReward == i))
            {
                _hud.ChooseReward(i);
            }

            if (item is not null && ImGui.IsItemHovered())
            {
                // White text inside the tooltip, so the dark ink pushed by the parchment windows
                // does not carry into it.
                ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1, 1, 1, 1));
                ItemTooltip(item);
                ImGui.PopStyleColor();
            }
        }
    }

    /// <summary>
    /// One indented reward line with the item's card on hover; the white pushed around the tooltip
    /// keeps it readable inside parchment colours.
    /// </summary>
    private static void RewardItem(SimContent content, QuestItemDef reward)
    {
        var item = content.ItemByNumber(content.ItemNumber(reward.ItemId));
        ImGui.TextUnformatted("  " + ItemText.StackName(content,
            new ItemStack(content.ItemNumber(reward.ItemId), reward.Count)));
        if (item is not null && ImGui.IsItemHovered())
        {
            ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1, 1, 1, 1));
            ItemTooltip(item);
            ImGui.PopStyleColor();
        }
    }

    /// <summary>
    /// Every quest in the log, and the details of the selected one with
    /// its tracking and abandon controls.
    /// </summary>
    private void QuestLogWindow(IWorld world, Vector2 display)
    {
        if (!_hud.QuestLogOpen || _hud.Content is not { } content)
        {
            return;
        }

        var log = world.QuestLog;
        ImGui.SetNextWindowPos(new Vector2(display.X * 0.4f, display.Y * 0.45f), ImGuiCond.FirstUseEver,
            new Vector2(0.5f, 0.5f));

        // The title shows the entry count against 25; ### keeps the id fixed as the count changes.
        Widgets.Begin(string.Create(CultureInfo.InvariantCulture, $"Quest log (L)  {log.Entries.Count}/25###questlog"), InputWindow);

        if (log.Entries.Count == 0)
        {
            Widgets.TextDisabled("Your quest log is empty. Look for a \"!\" over someone's head.");
        }

        // A selection can outlive the quest it pointed at.
        if (_hud.SelectedQuest is { } stale && log.Find(stale) is null)
        {
            // Cleared before the list is drawn, so neither a row nor the details refer to the
            // missing quest.
            _hud.SelectedQuest = null;
        }

        foreach (var entry in log.Entries)
        {
            if (content.QuestByNumber(entry.Quest) is not { } def)
            {
                continue;
            }

            // Each row's title comes from HudController, given the inventory and the log entry.
            var row = HudController.QuestTitle(content, def, world.Inventory, entry);
            if (Widgets.Selectable(string.Create(CultureInfo.InvariantCulture, $"{row}###logquest{entry.Quest}"),
                    _hud.SelectedQuest == entry.Quest))
            {
                _hud.SelectedQuest = entry.Quest;
            }
        }

        // Details need the selection still in the log and known to content.
        if (_hud.SelectedQuest is { } number
            && log.Find(number) is { } chosen
            && content.QuestByNumber(number) is { } picked)
        {
            ImGui.Separator();

            // The details wrap inside a child of fixed width.
            ImGui.PushStyleColor(ImGuiCol.ChildBg, Parchment);
            ImGui.PushStyleColor(ImGuiCol.Text, Ink);
            ImGui.PushStyleColor(ImGuiCol.TextDisabled, InkFaded);
            // The child is 26 font sizes wide and AutoResizeY grows it to fit its content; wrap
            // position 0 wraps at the child's right edge.
            ImGui.BeginChild("###questdetails",
                new Vector2(ImGui.GetFontSize() * 26f, 0), ImGuiChildFlags.Borders | ImGuiChildFlags.AutoResizeY);
            ImGui.PushTextWrapPos(0f);

            ImGui.TextUnformatted(picked.Name);
            ImGui.TextUnformatted(picked.Summary);
            foreach (var line in QuestText.Objectives(content, picked, chosen, world.Inventory))
            {
                if (line.Done)
                {
                    Widgets.TextDisabled("  " + line.Text);
                }
                else
                {
                    ImGui.TextUnformatted("  " + line.Text);
                }
            }

            ImGui.Spacing();
            ImGui.TextUnformatted("Description:");
            ImGui.TextUnformatted(picked.OfferText);
            ImGui.Spacing();
            // Rewards are display only here: false keeps the choices unselectable.
            QuestRewards(world, content, picked, false);
            ImGui.PopTextWrapPos();
            ImGui.EndChild();
            ImGui.PopStyleColor(3);

            // Tracking is capped: a full tracker greys the box out.
            var tracked = _hud.IsTracked(number);
            // At five tracked quests the box is disabled only for untracked ones, so a tracked
            // quest can still be unticked.
            var full = !tracked && _hud.Tracked.Count >= 5;
            Widgets.BeginDisabled(full);
            // The ref value is a copy; the real change goes through ToggleTrack.
            if (Widgets.Checkbox("Track###trackquest", ref tracked))
            {
                _hud.ToggleTrack(number);
            }

            Widgets.EndDisabled();
            if (full)
            {
                ImGui.SameLine();
                Widgets.TextDisabled("(tracking 5, the most)");
            }

            ImGui.SameLine();
            if (Widgets.Button("Abandon###abandonquest"))
            {
                // Abandon only asks; AbandonQuestion draws the confirmation.
                _hud.AskAbandon(number);
            }
        }

        ImGui.Separator();
        if (Widgets.Button("Close###closelog"))
        {
            _hud.ToggleQuestLog();
        }

        ImGui.End();
    }

    /// <summary>
    /// The tracked quests' objectives, at the right-hand edge of the screen.
    /// </summary>
    private void QuestTracker(IWorld world, Vector2 display)
    {
        // An empty list hides the tracker.
        var lines = _hud.TrackerLines(world);
        if (lines.Count == 0)
        {
            return;
        }

        // Pivot (1, 0) hangs its top-right corner 16 pixels from the right edge, a quarter of the
        // way down.
        ImGui.SetNextWindowPos(new Vector2(display.X - 16f, display.Y * 0.25f), ImGuiCond.Always,
            new Vector2(1f, 0f));
        ImGui.SetNextWindowBgAlpha(0.35f);
        Widgets.Begin("###questtracker", Overlay);
        foreach (var line in lines)
        {
            // Lines beginning "Tracker: " are headings, drawn gold with the prefix cut off; met
            // objectives are greyed.
            if (line.StartsWith("Tracker: ", StringComparison.Ordinal))
            {
                // A heading reads as a heading, not another objective.
                Colored(new Vector4(0.95f, 0.85f, 0.45f, 1f),
                    line["Tracker: ".Length..]);
            }
            else if (IsDoneLine(line))
            {
                Widgets.TextDisabled(line);
            }
            else
            {
                ImGui.TextUnformatted(line);
            }
        }

        ImGui.End();
    }

    /// <summary>An objective line whose count reads "n/n" is met.</summary>
    private static bool IsDoneLine(string line)
    {
        // Compares the text between the last ": " and the last slash with the text after the
        // slash: "Wolves slain: 8/8" compares "8" with "8" and is met, "3/8" is not, and a line
        // lacking either mark, or with the slash before the colon, never is.
        var colon = line.LastIndexOf(": ", StringComparison.Ordinal);
        var slash = line.LastIndexOf('/');
        return colon > 0 && slash > colon
               && line[(colon + 2)..slash] == line[(slash + 1)..];
    }

    /// <summary>
    /// The last eight chat lines and, while typing, the input line, at the
    /// bottom left.
    /// </summary>
    private void ChatWindow(IWorld world, Vector2 display)
    {
        // Open while typing or while there is any line to show.
        _chatOpen = _hud.ChatTyping || _hud.ChatLines.Count > 0;
        if (!_chatOpen)
        {
            return;
        }

        // The bottom-left corner sits 200 pixels above the screen's bottom; the width is fixed at
        // 420.
        ImGui.SetNextWindowPos(new Vector2(12, display.Y - 200), ImGuiCond.Always, new Vector2(0f, 1f));
        ImGui.SetNextWindowSize(new Vector2(420, 0), ImGuiCond.Always);
        ImGui.SetNextWindowBgAlpha(0.35f);

        ImGuiWindowFlags window =
            ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.AlwaysAutoResize
            | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoFocusOnAppearing;
        Widgets.Begin("Chat###chat", window);

        ImGui.PushTextWrapPos(400);
        // Shows the newest eight: with 12 lines the first 4 are skipped, with 5 none are.
        foreach (var line in _hud.ChatLines.Skip(Math.Max(0, _hud.ChatLines.Count - 8)))
        {
            Widgets.TextWrapped(line);
        }
        ImGui.PopTextWrapPos();

        if (_hud.ChatTyping)
        {
            var text = _hud.ChatInput;
            // Focus is requested every frame while typing, so the input keeps the keyboard.
            ImGui.SetKeyboardFocusHere();
            // Input is capped at 120; EnterReturnsTrue makes the return value mean Enter was
            // pressed, and the edited text is copied back to HudController every frame.
            var submitted = Widgets.InputText("###chatinput", ref text, 120,
                ImGuiInputTextFlags.EnterReturnsTrue);
            _hud.ChatInput = text;

            if (submitted)
            {
                // SubmitChat works from ChatInput, which was brought up to date just above.
                _hud.SubmitChat(world);
            }
            else if (ImGui.IsKeyPressed(ImGuiKey.Escape))
            {
                _hud.CancelChat();
            }
        }

        ImGui.End();
    }

    /// <summary>
    /// The menu for another player: challenge them to a duel, or cancel.
    /// </summary>
    private void PlayerMenuWindow(IWorld world)
    {
        if (_hud.PlayerMenuFor is null)
        {
            return;
        }

        // Placed every frame at HudController.PlayerMenuAt.
        ImGui.SetNextWindowPos(_hud.PlayerMenuAt, ImGuiCond.Always);

        ImGuiWindowFlags window =
            ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse
            | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings
            | ImGuiWindowFlags.NoFocusOnAppearing;
        Widgets.Begin("Player###playermenu", window);
        Widgets.Text(_hud.PlayerMenuTitle(world));
        ImGui.Separator();
        if (Widgets.Button("Challenge to a duel"))
        {
            // Both choices hand back to HudController.
            _hud.ChallengeFromMenu(world);
        }
        if (Widgets.Button("Cancel###playermenucancel"))
        {
            _hud.ClosePlayerMenu();
        }
        ImGui.End();
    }

    /// <summary>
    /// Yes or no on a duel challenge, or the way to withdraw your own.
    /// </summary>
    private void DuelQuestion(IWorld world, Vector2 display)
    {
        // Recorded before the early return, so WantsMouse drops it as soon as there is no
        // question.
        _duelQuestionOpen = _hud.DuelQuestionText(world) is not null;
        // Needs both the question text and a duel in the world.
        if (_hud.DuelQuestionText(world) is not { } question || world.Duel is not { } duel)
        {
            return;
        }

        ImGui.SetNextWindowPos(new Vector2(display.X / 2f, display.Y * 0.18f),
            ImGuiCond.Always, new Vector2(0.5f, 0.5f));

        ImGuiWindowFlags window =
            ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize
            | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoFocusOnAppearing;
        Widgets.Begin("Duel###duelquestion", window);
        Widgets.Text(question);

        // ChallengeWaiting picks the answering buttons; otherwise the only choice offered is to
        // withdraw.
        if (duel.ChallengeWaiting)
        {
            if (Widgets.Button("Accept###acceptduel"))
            {
                HudController.AnswerDuel(world, accept: true);
            }
            ImGui.SameLine();
            if (Widgets.Button("Decline###declineduel"))
            {
                HudController.AnswerDuel(world, accept: false);
            }
        }
        else
        {
            // Your own challenge, still waiting on an answer, can be withdrawn.
            if (Widgets.Button("Cancel challenge###withdrawduel"))
            {
                HudController.WithdrawChallenge(world);
            }
        }

        ImGui.End();
    }

    /// <summary>
    /// The duel countdown in large numbers above the middle of the screen.
    /// </summary>
    private void DuelCountdownWindow(IWorld world, Vector2 display)
    {
        // Recorded before the early return, like the other screen flags.
        _duelCountdownOpen = _hud.DuelCountdownText(world) is not null;
        if (_hud.DuelCountdownText(world) is not { } text)
        {
            return;
        }

        var draw = ImGui.GetForegroundDrawList();
        const float scale = 4f;
        var size = ImGui.CalcTextSize(text) * scale;
        // Four times the font size, centred horizontally and vertically on a point 28% down the
        // screen.
        var origin = new Vector2((display.X - size.X) / 2f, display.Y * 0.28f - size.Y / 2f);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale, origin + new Vector2(2, 2),
            ImGui.GetColorU32(new Vector4(0, 0, 0, 0.85f)), text);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale, origin,
            ImGui.GetColorU32(new Vector4(1f, 0.85f, 0.3f, 1f)), text);
    }

    /// <summary>
    /// The warning shown while standing outside the duel's area.
    /// </summary>
    private void DuelOutOfBoundsWindow(IWorld world, Vector2 display)
    {
        // Recorded before the early return, like the other screen flags.
        _duelWarningOpen = HudController.DuelOutOfBoundsText(world) is not null;
        if (HudController.DuelOutOfBoundsText(world) is not { } text)
        {
            return;
        }

        var draw = ImGui.GetForegroundDrawList();
        const float scale = 2f;
        var size = ImGui.CalcTextSize(text) * scale;
        // Twice the font size, in the refusal red, with its top at mid-screen.
        var origin = new Vector2((display.X - size.X) / 2f, display.Y * 0.5f);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale, origin + new Vector2(1.5f, 1.5f),
            ImGui.GetColorU32(new Vector4(0, 0, 0, 0.85f)), text);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale, origin,
            ImGui.GetColorU32(RefusalColor), text);
    }

    /// <summary>
    /// Confirmation for abandoning a quest, held at screen centre with NoMove; Abandon confirms and
    /// Keep it cancels through HudController.
    /// </summary>
    private void AbandonQuestion(IWorld world, Vector2 display)
    {
        if (_hud.AbandonQuestion() is not { } question)
        {
            return;
        }

        ImGui.SetNextWindowPos(display / 2f, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        Widgets.Begin("Abandon quest?###abandon",
            ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoMove
            | ImGuiWindowFlags.NoSavedSettings);
        ImGui.TextUnformatted(question);
        // The warning wraps at 22 font sizes.
        ImGui.PushTextWrapPos(ImGui.GetFontSize() * 22f);
        Widgets.TextDisabled(_hud.AbandonWarning());
        ImGui.PopTextWrapPos();
        if (Widgets.Button("Abandon###confirmabandon"))
        {
            _hud.ConfirmAbandon(world);
        }

        ImGui.SameLine();
        if (Widgets.Button("Keep it###keepquest"))
        {
            _hud.CancelAbandon();
        }

        ImGui.End();
    }

    /// <summary>
    /// A quest message with no window of its own, drawn near the top of the
    /// screen.
    /// </summary>
    private void QuestMessage(Vector2 display)
    {
        if (_hud.QuestMessage is not { } message)
        {
            return;
        }

        var draw = ImGui.GetForegroundDrawList();
        const float scale = 1.4f;
        var size = ImGui.CalcTextSize(message) * scale;
        // Gold text at 1.4 times the font size, centred 14% down.
        var at = new Vector2((display.X - size.X) / 2f, display.Y * 0.14f);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale, at + new Vector2(1.5f, 1.5f),
            ImGui.GetColorU32(new Vector4(0, 0, 0, 0.8f)), message);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale, at,
            ImGui.GetColorU32(new Vector4(0.95f, 0.85f, 0.45f, 1f)), message);
    }

    private void SpellbookWindow(IWorld world, Vector2 display)
    {
        if (!_hud.SpellbookOpen)
        {
            return;
        }

        // Starts at 72% across; FirstUseEver leaves it wherever the player moves it.
        ImGui.SetNextWindowPos(new Vector2(display.X * 0.72f, display.Y * 0.4f),
            ImGuiCond.FirstUseEver, new Vector2(0.5f, 0.5f));

        Widgets.Begin("Spellbook###spellbook", InputWindow);

        var book = world.Spellbook;
        if (book.Count == 0)
        {
            Widgets.TextDisabled("You know no abilities yet.");
        }

        foreach (var entry in book)
        {
            var name = AbilityText.NameWithRank(entry.Ability, entry.Rank, entry.RankCount);
            // The selectable serves as a drag handle; its click result is not used.
            ImGui.Selectable(string.Create(CultureInfo.InvariantCulture, $"{name}###spell{entry.Number}"));
            // A drag begins while the row is held and the mouse moves with the left button, and
            // only when no spell drag is under way.
            if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left)
                && _hud.DraggingSpell is null)
            {
                _hud.BeginSpellDrag(entry.Number);
            }

            // Each entry's description and terms follow in grey under its row.
            Widgets.TextDisabled(AbilityText.Describe(entry.Ability, world.Resource?.Name));
            Widgets.TextDisabled(AbilityText.Terms(entry.Ability, world.Resource?.Name));
            ImGui.Spacing();
        }

        ImGui.Separator();
        Widgets.TextDisabled("Drag an ability onto your action bar.");
        ImGui.End();

        // The dragged ability's name follows the cursor.
        if (_hud.DraggingSpell is { } dragged
            && book.FirstOrDefault(e => e.Number == dragged)
                is { Ability: not null } carried)
        {
            // The card is drawn after End on the foreground list, so it shows over every window.
            var mouse = ImGui.GetIO().MousePos;
            var half = new Vector2(KeySize / 2f, KeySize / 2f);
            var cursor = ImGui.GetForegroundDrawList();
            cursor.AddRectFilled(mouse - half, mouse + half,
                ImGui.GetColorU32(new Vector4(0.25f, 0.3f, 0.4f, 0.8f)));
            cursor.AddRect(mouse - half, mouse + half,
                ImGui.GetColorU32(new Vector4(1f, 0.9f, 0.4f, 1f)));
            var size = ImGui.CalcTextSize(carried.Ability.Name);
            cursor.AddText(mouse - size / 2f, ImGui.GetColorU32(new Vector4(1, 1, 1, 1)), carried.Ability.Name);
        }
    }

    /// <summary>
    /// Your character's talents, a centred window: the points left and the
    /// class's talent paths side by side.
    /// </summary>
    private void TalentWindow(IWorld world, Vector2 display)
    {
        if (!_hud.TalentsOpen)
        {
            return;
        }

        ImGui.SetNextWindowPos(display / 2f, ImGuiCond.FirstUseEver, new Vector2(0.5f, 0.5f));
        // First-use size is 90% of the screen width or 66 font sizes, whichever is smaller, by 70%
        // of the height; without AutoResize the player can resize it.
        ImGui.SetNextWindowSize(new Vector2(
            MathF.Min(display.X * 0.9f, ImGui.GetFontSize() * 66f), display.Y * 0.7f),
            ImGuiCond.FirstUseEver);

        const ImGuiWindowFlags dialog =
            ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings
            | ImGuiWindowFlags.NoFocusOnAppearing;
        Widgets.Begin("Talents###talents", dialog);

        // With no talents or no content the window still opens with this line, and End is called
        // before returning so Begin and End stay paired.
        if (world.Talents is not { } talents || _hud.Content is not { } content)
        {
            // A class with no talents says so where they would appear.
            Widgets.TextDisabled("Your class has no talents.");
            ImGui.End();
            return;
        }

        ImGui.TextUnformatted(TalentText.PointsLeft(talents.PointsLeft));
        // Before any point is earned, the level of the first one is shown.
        if (talents.Points == 0)
        {
            Widgets.TextDisabled(string.Create(CultureInfo.InvariantCulture,
                $"Your first talent point comes at level {talents.Progression.Talents.FirstLevel}."));
        }

        ImGui.Separator();

        var columns = talents.Tree.Paths.Count;
        // ImGui needs at least one column, so a tree with no paths still opens a one-column table,
        // which stays empty; columns stretch to equal widths.
        if (ImGui.BeginTable("talentpaths", Math.Max(1, columns),
                ImGuiTableFlags.SizingStretchSame | ImGuiTableFlags.BordersInnerV))
        {
            ImGui.TableNextRow();
            for (var path = 0; path < columns; path++)
            {
                ImGui.TableSetColumnIndex(path);
                // Each path fills one column of the table's single row.
                TalentPath(world, talents, content, path);
            }

            ImGui.EndTable();
        }

        ImGui.Separator();
        Widgets.TextDisabled("Click a talent to spend a point. A trainer of your class can reset them.");
        ImGui.End();
    }

    private void TalentPath(IWorld world, TalentsView talents, SimContent content, int path)
    {
        var pathDef = talents.Tree.Paths[path];
        // Points spent in this path, shown in its heading and passed to the lock text.
        var spent = talents.SpentInPath(path);
        var heading = new Vector4(0.95f, 0.85f, 0.45f, 1f);

        Colored(heading, string.Create(CultureInfo.InvariantCulture, $"{pathDef.Name} ({spent})"));
        // Wrap position 0 wraps at the column's right edge; it is popped at the end of the path.
        ImGui.PushTextWrapPos(0);
        Widgets.TextDisabled(pathDef.Description);

        // Talents are grouped by tier in the order each tier first appears in the path's list.
        foreach (var tiers in pathDef.Talents.GroupBy(talent => talent.Tier))
        {
            ImGui.Spacing();
            // A closed tier shows TalentText's lock line in place of its number.
            if (talents.IsOpen(path, tiers.Key))
            {
                Widgets.TextDisabled(string.Create(CultureInfo.InvariantCulture, $"Tier {tiers.Key}"));
            }
            else
            {
                Widgets.TextDisabled(TalentText.Locked(tiers.Key, pathDef.Name, spent));
            }

            foreach (var talent in tiers)
            {
                var number = talents.Tree.NumberOf(talent.Id);
                var rank = talents.RankOf(number);
                // CanSpend returns null when a point may go here; anything else marks the talent
                // unbuyable.
                var buyable = talents.CanSpend(number) is null;

                var label = string.Create(CultureInfo.InvariantCulture,
                    $"{talent.Name} {rank}/{talent.MaxRank}###talent{number}");
                // An unbuyable talent is drawn in a disabled block, and the click is checked
                // against buyable as well.
                if (!buyable)
                {
                    ImGui.BeginDisabled();
                }

                if (Widgets.Button(label) && buyable)
                {
                    world.SpendTalent(number);
                }

                if (!buyable)
                {
                    ImGui.EndDisabled();
                }

                // What the current rank gives and what the next would give, both greyed under the
                // button.
                Widgets.TextDisabled(TalentText.Current(content, talent, rank, world.Resource?.Name));
                Widgets.TextDisabled(TalentText.Next(content, talent, rank, world.Resource?.Name));
            }
        }

        ImGui.PopTextWrapPos();
    }

    /// <summary>The question a trainer pricing a talent reset needs asked.</summary>
    private void RespecQuestion(IWorld world, Vector2 display)
    {
        // Needs a pending respec and a talent view; the question's text comes from HudController.
        if (!_hud.PendingRespec || world.Talents is not { } talents)
        {
            return;
        }

        ImGui.SetNextWindowPos(display / 2f, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        Widgets.Begin("Reset talents?###respecquestion",
            ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoMove
            | ImGuiWindowFlags.NoSavedSettings);
        ImGui.TextUnformatted(HudController.RespecQuestion(talents));
        ImGui.PushTextWrapPos(ImGui.GetFontSize() * 22f);
        Widgets.TextDisabled(
            "Every point comes back to spend again. Abilities your talents taught leave your spellbook and action bar.");
        ImGui.PopTextWrapPos();
        if (Widgets.Button("Reset###confirmrespec"))
        {
            _hud.ConfirmRespec(world);
        }

        ImGui.SameLine();
        if (Widgets.Button("Keep them###keeptalents"))
        {
            _hud.CancelRespec();
        }

        ImGui.End();
    }

    /// <summary>
    /// A notice from the server, such as a refused purchase, drawn in the
    /// lower part of the screen.
    /// </summary>
    private void Notice(Vector2 display)
    {
        if (_hud.NoticeText is not { } notice)
        {
            return;
        }

        var draw = ImGui.GetForegroundDrawList();
        const float scale = 1.5f;
        var size = ImGui.CalcTextSize(notice) * scale;
        // Pale text at 1.5 times the font size, centred 72% down.
        var origin = new Vector2((display.X - size.X) / 2f, display.Y * 0.72f);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale,
            origin + new Vector2(1.5f, 1.5f),
            ImGui.GetColorU32(new Vector4(0, 0, 0, 0.8f)), notice);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale, origin,
            ImGui.GetColorU32(new Vector4(0.85f, 0.95f, 0.95f, 1f)), notice);
    }

    /// <summary>The whole-item card: quality-coloured name, then the
    /// remaining lines.</summary>
    private static void ItemTooltip(ItemDef def)
    {
        // Opens its own tooltip, so callers invoke it only while the described item is hovered.
        ImGui.BeginTooltip();
        var lines = ItemText.Tooltip(def);
        Colored(QualityColor(def.Quality), lines[0]);
        foreach (var line in lines.Skip(1))
        {
            ImGui.TextUnformatted(line);
        }

        ImGui.EndTooltip();
    }

    private void CharacterWindow(IWorld world, Vector2 display)
    {
        if (!_hud.CharacterWindowOpen || world.Sheet is not { } sheet)
        {
            return;
        }

        // Top-centred 125 pixels down on first use.
        ImGui.SetNextWindowPos(new Vector2(display.X / 2f, 125f), ImGuiCond.FirstUseEver,
            new Vector2(0.5f, 0f));

        Widgets.Begin("Character (C)###character", InputWindow);

        foreach (var line in HudController.SheetLines(sheet))
        {
            ImGui.TextUnformatted(line);
        }

        if (world.Inventory is { } bags)
        {
            ImGui.Separator();
            // Walks equip slots from Weapon through Feet in enum order; a slot other than Weapon
            // with a positive even enum value joins the previous slot's row.
            for (var slot = EquipSlot.Weapon; slot <= EquipSlot.Feet; slot++)
            {
                if (slot != EquipSlot.Weapon && ((int)slot - 1) % 2 == 1)
                {
                    ImGui.SameLine();
                }

                // Each equip slot is a Place, so gear can be dragged in and out and right-clicked
                // like any bag slot.
                Place(world, bags, ItemSlot.Equipped(slot), ItemText.SlotName(slot));
            }
        }

        ImGui.End();
    }

    private void BagsWindow(IWorld world, Vector2 display)
    {
        if (!_hud.BagsWindowOpen)
        {
            return;
        }

        // Out from under the editor's panel while the editor is open, so
        // opening both still shows two sheets instead of one on top of the
        // other.
        ImGui.SetNextWindowPos(new Vector2(display.X - (_hud.KeepClearOfEditor ? 410f : 20f), _hud.KeepClearOfEditor ? display.Y * 0.18f : 12f), ImGuiCond.FirstUseEver,
            new Vector2(1f, 0f));

        Widgets.Begin("Bags (B)###bags", InputWindow);

        if (world.Inventory is not { } bags)
        {
            // The window opens even before the inventory arrives, showing a waiting line; End is
            // still paired with Begin.
            Widgets.TextDisabled("Waiting for the realm...");
            ImGui.End();
            return;
        }

        ImGui.TextUnformatted(HudController.MoneyText(bags));
        // Bag slots sit on one row, each able to hold a bag that becomes a container below.
        for (var bag = 0; bag < InventoryView.MaxSlots(InventoryArea.BagSlots); bag++)
        {
            if (bag > 0)
            {
                ImGui.SameLine();
            }

            Place(world, bags, ItemSlot.BagSlot(bag), $"Bag slot {bag + 1}");
        }

        ImGui.Separator();
        Widgets.TextDisabled("Backpack");
        Places(world, bags, InventoryArea.Backpack);

        // Whatever bags are carried, each with its name, size and places.
        for (var container = 0; container < InventoryView.MaxSlots(InventoryArea.BagSlots); container++)
        {
            // Container areas follow Bag1 in enum order, one per bag slot: bag slot 0 maps to
            // Bag1, slot 1 to the area after it.
            var area = (InventoryArea)((int)InventoryArea.Bag1 + container);
            // An empty bag slot has no places and is skipped; so is every bag while content is
            // missing, since the heading needs it.
            if (bags.SlotCount(area) == 0 || _hud.Content is not { } content)
            {
                continue;
            }

            ImGui.Separator();
            Widgets.TextDisabled(string.Create(CultureInfo.InvariantCulture,
                $"Bag {container + 1}: {ItemText.StackName(content, bags.BagSlots[container])} ({bags.SlotCount(area)})"));
            Places(world, bags, area);
        }

        ImGui.Separator();
        // A plain button that exists to be a drop target; dropping an item on it starts the
        // destroy question.
        ImGui.Button("Destroy (drop here)");
        if (ImGui.BeginDragDropTarget())
        {
            if (Accepted())
            {
                _hud.DropOnDestroy(world);
            }

            ImGui.EndDragDropTarget();
        }

        Widgets.TextDisabled("Right-click: wear / take off.");
        Widgets.TextDisabled("Shift+drag: half. Ctrl+drag: one.");
        ImGui.End();
    }

    /// <summary>Every place of one container, four to the row.</summary>
    private void Places(IWorld world, InventoryView bags, InventoryArea area)
    {
        // Places 0, 4, 8 and so on start new rows.
        for (var index = 0; index < bags.SlotCount(area); index++)
        {
            if (index % 4 != 0)
            {
                ImGui.SameLine();
            }

            var slot = new ItemSlot(area, index);
            Place(world, bags, slot, ItemText.PlaceName(slot));
        }
    }

    /// <summary>
    /// One slot: its item's name and tooltip, drag source and target, or a
    /// plain slot-name button when empty.
    /// </summary>
    private void Place(IWorld world, InventoryView bags, ItemSlot slot, string name)
    {
        // An empty stack or unknown item leaves def null and the slot drawn grey.
        var stack = bags.At(slot);
        var def = _hud.Content?.ItemByNumber(stack.Item);

        // An empty bag place is named by number; an empty place inside a
        // container shows no name.
        var label = def is not null
            ? ButtonText(def.Name, stack.Count)
            : slot.Area == InventoryArea.BagSlots ? $"Bag {slot.Index + 1}"
                : slot.IsContainer ? string.Empty : name;
        var tint = def is null ? new Vector4(0.45f, 0.45f, 0.45f, 1f) : QualityColor(def.Quality);

        ImGui.PushStyleColor(ImGuiCol.Text, tint);
        ImGui.PushStyleColor(ImGuiCol.Button,
            def is null ? new Vector4(0.1f, 0.1f, 0.12f, 0.9f) : new Vector4(0.2f, 0.24f, 0.32f, 0.95f));
        // "##" keeps the rest out of the visible label but in the id, so each slot has its own id
        // even when several show the same item or no text.
        ImGui.Button(label + "##" + name, PlaceSize);
        ImGui.PopStyleColor(2);

        // Only a non-empty slot can be a drag source; BeginItemDrag runs only while HudController
        // has not yet recorded this slot, since BeginDragDropSource returns true every frame the
        // drag lasts.
        if (!stack.IsEmpty && ImGui.BeginDragDropSource())
        {
            if (_hud.DraggingItem != slot)
            {
                _hud.BeginItemDrag(world, slot);
            }

            // The payload carries nothing; the slot being dragged is what HudController recorded.
            ImGui.SetDragDropPayload(ItemPayload, IntPtr.Zero, 0);
            ImGui.TextUnformatted(def is null ? name : ItemText.StackName(_hud.Content!, stack));
            ImGui.EndDragDropSource();
        }

        if (ImGui.BeginDragDropTarget())
        {
            if (Accepted())
            {
                var keys = ImGui.GetIO();
                // Shift and Ctrl held at the drop choose half or one of the stack, as the window's
                // hint says.
                _hud.DropItem(world, slot, keys.KeyShift, keys.KeyCtrl);
            }

            ImGui.EndDragDropTarget();
        }

        if (ImGui.IsItemClicked(ImGuiMouseButton.Right))
        {
            // Right-click hands the slot to QuickMove.
            _hud.QuickMove(world, slot);
        }

        // Tooltips are held back while any item is being dragged.
        if (def is not null && ImGui.IsItemHovered() && _hud.DraggingItem is null)
        {
            ImGui.BeginTooltip();
            var lines = ItemText.Tooltip(def);
            Colored(QualityColor(def.Quality), lines[0]);
            foreach (var line in lines.Skip(1))
            {
                ImGui.TextUnformatted(line);
            }

            ImGui.EndTooltip();
        }
    }

    /// <summary>
    /// ImGui returns a null payload pointer unless a payload of this type was dropped on the
    /// current target this frame; unsafe is needed only to read NativePtr.
    /// </summary>
    private static unsafe bool Accepted()
        => ImGui.AcceptDragDropPayload(ItemPayload).NativePtr != null;

    private void DestroyQuestion(IWorld world, Vector2 display)
    {
        // HudController gives the stack's text while a destroy is pending, null otherwise.
        var stack = _hud.DestroyQuestion(world);
        if (stack is null)
        {
            return;
        }

        ImGui.SetNextWindowPos(display / 2f, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        Widgets.Begin("Destroy?###destroy",
            ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoMove
            | ImGuiWindowFlags.NoSavedSettings);
        ImGui.TextUnformatted(stack);
        Widgets.TextDisabled("It is gone for good.");
        if (Widgets.Button("Destroy"))
        {
            _hud.ConfirmDestroy(world);
        }

        ImGui.SameLine();
        if (Widgets.Button("Keep it"))
        {
            _hud.CancelDestroy();
        }

        ImGui.End();
    }

    /// <summary>
    /// The text inside an item button: the name, or its first two words on
    /// two lines when it does not fit; a stack shows its first word and the
    /// count beneath.
    /// </summary>
    private static string ButtonText(string name, int count)
    {
        // Empty entries are dropped, so repeated spaces do not yield blank words.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A single item uses its whole name if it fits the button less 6 pixels of padding,
        // otherwise its first two words, each fitted, on two lines.
        if (count <= 1)
        {
            return ImGui.CalcTextSize(name).X <= PlaceSize.X - 6
                ? name
                : string.Join("\n", words.Take(2).Select(Fit));
        }

        // A stack shows only its first word, fitted, over its count: "Linen Cloth" ×20 gives
        // "Linen" then "x20"; a name with no words falls back to the whole name.
        var firstWord = Fit(words.Length > 0 ? words[0] : name);
        return firstWord + "\n" + FormattableString.Invariant($"x{count}");
    }

    /// <summary>
    /// A word shortened, with a trailing dot, until it fits the button.
    /// </summary>
    private static string Fit(string word)
    {
        // The same 6 pixels of padding as ButtonText: 70 of the button's 76.
        var width = PlaceSize.X - 6;
        if (ImGui.CalcTextSize(word).X <= width)
        {
            return word;
        }

        var trimmed = word;
        // Drops one character at a time, measuring with the dot attached, until it fits or one
        // character is left: when "Greatsword." is too wide it tries "Greatswor.", then
        // "Greatswo.", and so on.
        while (trimmed.Length > 1 && ImGui.CalcTextSize(trimmed + ".").X > width)
        {
            trimmed = trimmed[..^1];
        }

        return trimmed + ".";
    }

    /// <summary>
    /// Common grey, Uncommon green, Rare blue; any other quality white.
    /// </summary>
    private static Vector4 QualityColor(ItemQuality quality) => quality switch
    {
        ItemQuality.Common => new Vector4(0.62f, 0.62f, 0.62f, 1f),
        ItemQuality.Uncommon => new Vector4(0.3f, 0.9f, 0.3f, 1f),
        ItemQuality.Rare => new Vector4(0.35f, 0.6f, 1f, 1f),
        _ => new Vector4(1f, 1f, 1f, 1f)
    };

    private void Flash(Vector2 display)
    {
        if (_hud.FlashText is not { } flash)
        {
            return;
        }

        var draw = ImGui.GetForegroundDrawList();
        const float scale = 3f;
        var size = ImGui.CalcTextSize(flash) * scale;
        // Gold text at three times the font size, centred 64% down.
        var origin = new Vector2((display.X - size.X) / 2f, display.Y * 0.64f);
        var gold = HudController.Gold;
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale,
            origin + new Vector2(2, 2), ImGui.GetColorU32(new Vector4(0, 0, 0, 0.8f)), flash);
        draw.AddText(ImGui.GetFont(), ImGui.GetFontSize() * scale, origin,
            ImGui.GetColorU32(new Vector4(gold.R, gold.G, gold.B, 1f)), flash);
    }

    /// <summary>
    /// Bar fills: experience, and casting, which both the target's and the player's own cast bars
    /// use.
    /// </summary>
    private static readonly Vector4 XpFill = new(0.55f, 0.35f, 0.85f, 1f);
    private static readonly Vector4 CastFill = new(0.95f, 0.75f, 0.3f, 1f);
    /// <summary>
    /// Red for refusals, prices beyond the purse and the duel area warning.
    /// </summary>
    private static readonly Vector4 RefusalColor = new(1f, 0.25f, 0.2f, 1f);
    /// <summary>
    /// Parchment background with dark ink, and a faded ink for disabled text, used by the quest
    /// dialog and the quest log details.
    /// </summary>
    private static readonly Vector4 Parchment = new(0.9019608f, 0.84705883f, 0.70980394f, 1f);
    private static readonly Vector4 Ink = new(0.16470589f, 0.1254902f, 0.08627451f, 1f);
    private static readonly Vector4 InkFaded = new(0.16470589f, 0.1254902f, 0.08627451f, .6f);
    /// <summary>
    /// Size of every inventory and equipment button; its width less 6 is the space button text must
    /// fit.
    /// </summary>
    private static readonly Vector2 PlaceSize = new(76, 42);
}
