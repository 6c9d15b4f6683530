/*
 * Draws the editor panels for vendor stock, item gear suggestions and previews, class ability
 * lists and the ability form with its effects. Each panel reads its documents from
 * Content.Session, and each button hands Content.Edit the document path, a changed document built
 * by a VendorEdits, AbilityEdits or Content call, and a readable description of the change. Combo
 * choices are kept in fields between calls, and each is reset to the first valid id when its
 * stored value is no longer offered. The create methods trim the typed id and treat a null message
 * from Content as success.
 */
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using Renvevik.Client.Editor;
using Renvevik.Content;
using Renvevik.Content.Editing;
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;
using Renvevik.Sim;
using Renvevik.WorldApi;

namespace Renvevik.Client.ImGuiUi;

internal sealed partial class ImGuiEditorUi : IEditorUi, IDisposable
{
    /// <summary>The vendor's window: the items in its order, each with its own optional price, then a combo to add one.</summary>
    private void VendorItems(string path, VendorDto vendor)
    {
        ImGui.SeparatorText("Items (in the window's order)");
        var catalogue = Content.Session.Items;
        // Every catalogue id is handed to ItemFields, so an entry's item can be switched to any
        // catalogued item.
        var catalogueIds = catalogue.Select(i => i.Item2.Id).ToArray();
        // Built from the whole catalogue and used only by Problems at the end of the list.
        var prices = VendorEdits.Prices(catalogue.Select(i => i.Item2));
        for (var i = 0; i < vendor.Items.Count; i++)
        {
            var entry = vendor.Items[i];
            var index = i; // Fields() runs its lambda later: a plain `for` variable would change before it ran.
            // Each row gets its own ID scope, so the repeated Up, Down and field widgets don't
            // clash; row 2 pushes 4002.
            ImGui.PushID(4000 + i);
            // A vendor entry whose id is not in the catalogue yields a default tuple here, so item
            // is null and the row shows "(missing)".
            var item = catalogue.FirstOrDefault(it => it.Item2.Id == entry.Item).Item2;
            // The entry's own price wins; otherwise the item's BuyPrice is shown; "?" appears only
            // when there is no own price and the item is missing.
            var price = entry.Price is { } own ? ItemText.Money(own) + " (its own price)" : item != null ? ItemText.Money(item.BuyPrice) + " (the item's price)" : "?";
            ImGui.TextUnformatted($"{i + 1}. {item?.Name ?? "(missing)"}: {price}");
            Fields(path, id: $"{path}#item{i}", entry, VendorEdits.ItemFields(entry, catalogueIds, item?.BuyPrice), changed => VendorEdits.SetItem(vendor, index, changed));
            // Up is disabled on the first row and Down on the last, so MoveItem only receives
            // moves that stay inside the list.
            Widgets.BeginDisabled(i == 0);
            if (Widgets.Button("Up")) Content.Edit(path, VendorEdits.MoveItem(vendor, index, -1), $"move item {index + 1} up in {path}");
            Widgets.EndDisabled();
            ImGui.SameLine();
            Widgets.BeginDisabled(i == vendor.Items.Count - 1);
            if (Widgets.Button("Down")) Content.Edit(path, VendorEdits.MoveItem(vendor, index, 1), $"move item {index + 1} down in {path}");
            Widgets.EndDisabled();
            ImGui.SameLine();
            if (Widgets.Button($"Remove item {i + 1}")) Content.Edit(path, VendorEdits.RemoveItem(vendor, index), $"remove item {index + 1} from {path}");
            ImGui.PopID();
            ImGui.Separator();
        }

        // Only catalogue items not yet on the vendor are offered, so the combo cannot add the same
        // item twice.
        var missing = catalogue.Where(it => vendor.Items.All(e => e.Item != it.Item2.Id)).ToArray();
        if (missing.Length == 0)
        {
            Widgets.TextDisabled("Every item is on the list.");
        }
        else
        {
            // After an add, or when the list changes, the stored choice may no longer be offered;
            // it then falls back to the first missing item.
            if (!missing.Any(it => it.Item2.Id == _addVendorItemId)) _addVendorItemId = missing[0].Item2.Id;
            ImGui.SetNextItemWidth(170);
            if (ImGui.BeginCombo("##addVendorItem", _addVendorItemId))
            {
                foreach (var (_, item) in missing)
                    if (Widgets.Selectable(item.Name + " (" + item.Id + ")", item.Id == _addVendorItemId)) _addVendorItemId = item.Id;
                ImGui.EndCombo();
            }

            ImGui.SameLine();
            if (Widgets.Button("Add item")) Content.Edit(path, VendorEdits.AddItem(vendor, _addVendorItemId), "add " + _addVendorItemId + " to " + path);
        }

        // Problems are drawn after the add combo, in the error colour, one line each.
        foreach (var problem in VendorEdits.Problems(vendor, prices)) Widgets.TextColored(Error, problem);
    }

    private void CreateVendor(VendorDto? copyOf)
    {
        // The id is trimmed before use, and the trimmed value is also the one selected on success.
        var id = _newVendorId.Trim();
        _newVendorMessage = Content.CreateVendor(id, copyOf);
        // Content.CreateVendor returns null on success; on failure its message is kept and the
        // typed id stays for correction. A null copyOf creates an empty vendor, otherwise a copy.
        if (_newVendorMessage == null)
        {
            _formVendorId = id;
            _newVendorId = string.Empty;
        }
    }

    /// <summary>
    /// The gear kind to suggest for (not saved), and the button that fills the item's numbers from the gear guideline.
    /// </summary>
    private void SuggestItem(string path, ItemDto item)
    {
        var kindIds = ItemEdits.GearKinds(item);
        // Items with no gear kinds get no suggestion controls at all.
        if (kindIds.Count == 0) return;
        // A kind stored from another item may not fit this one; the last offered kind is then
        // used.
        if (!kindIds.Contains(_itemGearKind)) _itemGearKind = kindIds[^1];
        var kindNames = kindIds.Select(ItemEdits.GearKindLabel).ToArray();
        if (ChoiceWidget(item.Kind == "weapon" ? "Weapon kind" : "Armour weight", ItemEdits.GearKindLabel(_itemGearKind), kindNames) is string sayHow)
        {
            // ChoiceWidget gives back the chosen label, which is mapped back to its kind id by its
            // position in kindNames.
            _itemGearKind = kindIds[Array.IndexOf(kindNames, sayHow)];
        }

        Tooltip("Only for the button below: which guideline numbers to suggest. Not saved.");
        // Any message from the suggestion is shown through the same field as the item-creation
        // message.
        if (Widgets.Button("Suggest from level##item")) _newItemMessage = Content.SuggestItemFromLevel(path, _itemGearKind);
        Tooltip("Fills the weapon's damage (its swing time is kept) or the armour's Guard, the stats (split as they are now) and the price from the gear guideline for its required level, slot and quality (Progression, \"Gear guideline\"). Change them as you like.");
    }

    /// <summary>The item's tooltip as the game shows it, or the validator's problems with it.</summary>
    private void ItemPreview(ItemDto item)
    {
        ImGui.SeparatorText("Preview");
        // Null when TryProgression gives no rules, and passed on to the validator as such.
        var knows = TryProgression()?.MaxLevel;
        var problems = ItemValidator.Problems(item, knows, Content.Session.Classes.Select(c => c.Item2.Id).ToHashSet(StringComparer.Ordinal)).ToArray();
        // When the item has problems, only they are shown and the method returns, so MapItem is
        // reached only for items that pass ItemValidator.
        if (problems.Length != 0)
        {
            foreach (var problem in problems) Widgets.TextColored(Error, problem);
            return;
        }

        var def = SimContentLoader.MapItem(item);
        foreach (var line in ItemText.Tooltip(def)) ImGui.TextUnformatted(line);

        var startClass = Content.Session.PlayerDefaults.Item2.StartClass;
        // The swing line needs all three: a weapon, progression rules, and a class whose id
        // matches the player's start class.
        if (def.Weapon is { } weapon && TryProgression() is { } rules && Content.Session.Classes
                .FirstOrDefault(c => c.Item2.Id == startClass).Item2 is { } startsWith)
        {
            var start = SimContentLoader.MapClass(startsWith);
            // Stats are the start class's stats at the item's required level plus the item's own
            // stats.
            var stats = start.StatsAt(def.RequiredLevel) + def.Stats;
            var bonus = rules.Stats.BrawnBonus(stats, weapon.SwingTicks);
            // The bonus is added to both ends of the damage range, and dividing by 20 turns ticks
            // into seconds, so 30 ticks shows 1.5 s. The invariant culture keeps the decimal point
            // a dot.
            Widgets.TextDisabled(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"A level-{def.RequiredLevel} {start.Name} (Brawn {stats.Brawn}) swings {weapon.DamageMin + bonus}-{weapon.DamageMax + bonus} every {weapon.SwingTicks / 20f:0.0#} s."));
        }
    }

    private void CreateItem(ItemDto? copyOf)
    {
        var id = _newItemId.Trim();
        // On success both the id and the name inputs are cleared, and the new item becomes the one
        // in the form.
        _newItemMessage = Content.CreateItem(id, _newItemName, copyOf);
        if (_newItemMessage == null)
        {
            _formItemId = id;
            _newItemId = string.Empty;
            _newItemName = string.Empty;
        }
    }

    /// <summary>The class's abilities, each with its slot and key, plus the combo to add one.</summary>
    private void ClassAbilityList(string path, ClassDto cls)
    {
        ImGui.SeparatorText("Abilities (slots 1-24: keys 1-9, 0, -, =, then Shift+ the same)");
        for (var i = 0; i < cls.Abilities.Count; i++)
        {
            var entry = cls.Abilities[i];
            // Rows are scoped by their index alone, keeping each row's Remove and field widgets
            // separate.
            ImGui.PushID(i);
            // An ability id that is not in the session shows "(missing)" instead of a name.
            var name = Content.Session.Abilities.FirstOrDefault(a => a.Item2.Id == entry.Ability).Item2?.Name ?? "(missing)";
            ImGui.TextUnformatted($"{entry.Ability} ({name}), key {AbilityEdits.KeyName(entry.Slot)}");
            var index = i;
            // Every row uses the same ClassAbilityFields, unlike vendor items and effects, whose
            // field lists are built per entry.
            Fields(path, id: $"{path}#ability{i}", entry, AbilityEdits.ClassAbilityFields, changed => AbilityEdits.SetClassAbility(cls, index, changed));
            if (Widgets.Button("Remove " + entry.Ability)) Content.Edit(path, AbilityEdits.RemoveClassAbility(cls, index), "remove " + entry.Ability + " from " + path);
            ImGui.PopID();
            ImGui.Separator();
        }

        // Abilities already on the class are left out, so none can be added twice.
        var rest = Content.Session.Abilities.Where(a => cls.Abilities.All(e => e.Ability != a.Item2.Id)).ToArray();
        if (rest.Length == 0)
        {
            Widgets.TextDisabled("Every ability is on the list.");
            return;
        }

        // As with vendor items, an outdated choice falls back to the first ability still offered.
        if (!rest.Any(a => a.Item2.Id == _addClassAbilityId)) _addClassAbilityId = rest[0].Item2.Id;
        ImGui.SetNextItemWidth(170);
        if (ImGui.BeginCombo("##addClassAbility", _addClassAbilityId))
        {
            foreach (var (_, ability) in rest)
                if (Widgets.Selectable(ability.Name + " (" + ability.Id + ")", ability.Id == _addClassAbilityId)) _addClassAbilityId = ability.Id;
            ImGui.EndCombo();
        }

        ImGui.SameLine();
        if (Widgets.Button("Add to class")) Content.Edit(path, AbilityEdits.AddClassAbility(cls, _addClassAbilityId), "add " + _addClassAbilityId + " to " + path);
    }

    /// <summary>The abilities form: an existing ability as a whole (its effects and ranks just under it), and creating another one.</summary>
    private void AbilityForm()
    {
        var open = Content.Session.Abilities;
        if (open.Count == 0) Widgets.Text("No abilities yet.");
        else
        {
            // A stale or empty form choice is reset to the first ability, which guarantees the
            // First call below finds a match.
            if (!open.Any(a => a.Item2.Id == _formAbilityId)) _formAbilityId = open[0].Item2.Id;
            ImGui.SetNextItemWidth(170);
            if (ImGui.BeginCombo("Ability##form", _formAbilityId))
            {
                foreach (var (_, ability) in open)
                    if (Widgets.Selectable(ability.Name + " (" + ability.Id + ")", ability.Id == _formAbilityId)) _formAbilityId = ability.Id;
                ImGui.EndCombo();
            }

            var (path, doc) = open.First(a => a.Item2.Id == _formAbilityId);
            Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));
            // The form, the effect list and the rank table all edit the same document and path.
            Form(path, doc, ContentForms.Ability);
            EffectList(path, doc);
            RankTable(path, doc);
            // MapAbility is reached only when every effect kind and the target are ones the
            // validator knows, so an unknown kind hides the description.
            if (doc.Effects.All(e => AbilityValidator.EffectKinds.Contains(e.Kind)) && AbilityValidator.Targets.Contains(doc.Target))
            {
                var ability = SimContentLoader.MapAbility(doc);
                Widgets.TextWrapped(AbilityText.Describe(ability, "resource") + " (" + AbilityText.Terms(ability, "resource") + ")");
            }
        }

        ImGui.SeparatorText("New ability");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Id##newability", ref _newAbilityId, 48);
        Tooltip("Lowercase snake_case, e.g. shoulder_check. Saved as content/abilities/<id>.json. Can't be changed later in the editor.");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Name##newability", ref _newAbilityName, 64);
        if (Widgets.Button("New##ability")) CreateAbility(null);
        ImGui.SameLine();
        // With no abilities there is nothing to copy, so Duplicate is disabled.
        Widgets.BeginDisabled(open.Count == 0);
        if (Widgets.Button("Duplicate " + _formAbilityId)) CreateAbility(open.FirstOrDefault(a => a.Item2.Id == _formAbilityId).Item2);
        Widgets.EndDisabled();
        if (_newAbilityMessage != null) Widgets.TextColored(Error, _newAbilityMessage);
    }

    /// <summary>Each effect of the ability: a combo to change its kind, its fields, and its place in the order.</summary>
    private void EffectList(string path, AbilityDto ability)
    {
        ImGui.SeparatorText("Effects (in order)");
        for (var i = 0; i < ability.Effects.Count; i++)
        {
            var entry = ability.Effects[i];
            var index = i; // Fields() runs its lambda later: a plain `for` variable would change before it ran.
            ImGui.PushID(i);
            ImGui.SetNextItemWidth(140);
            if (ImGui.BeginCombo($"Effect {i + 1}", entry.Kind))
            {
                // Picking a kind in the combo edits the document at once through ChangeKind.
                foreach (var kind in AbilityValidator.EffectKinds)
                    if (Widgets.Selectable(kind, kind == entry.Kind)) Content.Edit(path, AbilityEdits.ChangeKind(ability, index, kind), $"effect {index + 1} = {kind} in {path}");
                ImGui.EndCombo();
            }

            ImGui.SameLine();
            Widgets.BeginDisabled(i == 0);
            if (Widgets.Button("Up")) Content.Edit(path, AbilityEdits.MoveEffect(ability, index, -1), $"move effect {index + 1} up in {path}");
            Widgets.EndDisabled();
            ImGui.SameLine();
            Widgets.BeginDisabled(i == ability.Effects.Count - 1);
            if (Widgets.Button("Down")) Content.Edit(path, AbilityEdits.MoveEffect(ability, index, 1), $"move effect {index + 1} down in {path}");
            Widgets.EndDisabled();
            ImGui.SameLine();
            if (Widgets.Button("Remove")) Content.Edit(path, AbilityEdits.RemoveEffect(ability, index), $"remove effect {index + 1} from {path}");
            // The effect's fields are built from the entry, its ability and the list of companion
            // ids in the session.
            Fields(path, id: $"{path}#effect{i}", entry, AbilityEdits.EffectFields(entry, ability, Content.Session.Companions.Select(c => c.Item2.Id).ToArray()), changed => AbilityEdits.SetEffect(ability, index, changed));
            var preview = AbilityEdits.AuraPreview(entry);
            // An empty preview string draws nothing.
            if (preview.Length > 0) Widgets.TextDisabled(preview);
            // Area effects also get an area preview that uses the ability's range, and move
            // effects get the movement block.
            if (entry.Kind == "area") AreaPreview(entry, ability.Range);
            if (entry.Kind == "move") MovementBlock(path, ability, index, entry);
            ImGui.PopID();
        }

        ImGui.SetNextItemWidth(140);
        // The kind chosen for a new effect is kept between calls and is not reset here.
        if (ImGui.BeginCombo("##addEffectKind", _addEffectKind))
        {
            foreach (var kind in AbilityValidator.EffectKinds)
                if (Widgets.Selectable(kind, kind == _addEffectKind)) _addEffectKind = kind;
            ImGui.EndCombo();
        }

        ImGui.SameLine();
        // AddEffect appends an effect of the chosen kind, described in the edit's text.
        if (Widgets.Button("Add effect")) Content.Edit(path, AbilityEdits.AddEffect(ability, _addEffectKind), "add a " + _addEffectKind + " effect to " + path);
    }
}
