/*
 * Draws the editor forms for items and loot tables, plus the ability list and loot-table picker
 * shown on a mob form. Each form remembers a selected id in a field, falls back to the first entry
 * when that id is missing, then looks up the matching (path, dto) pair and passes it to shared
 * field helpers. Buttons, checkboxes and pickers here submit changes through Content.Edit, with
 * the file path, a new dto built by an ...Edits helper, and a short description of the change. The
 * loot preview runs only when the validator reports no problems, and its cached result is tied to
 * one table id.
 */
#nullable enable

using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Microsoft.Xna.Framework;
using ImGuiNET;
using Renvevik.Client.Editor;
using Renvevik.Content.Editing;
using Renvevik.Content.Typed;
using Renvevik.Content.Validation;
using Renvevik.Sim;
using Renvevik.WorldApi;
using Renvevik.World.Local;
using Renvevik.World.Net;

namespace Renvevik.Client.ImGuiUi;

internal sealed partial class ImGuiEditorUi : IEditorUi
{
    /// <summary>One item at a time, with a picker.</summary>
    private void ItemForm()
    {
        var items = Content.Session.Items;
        if (items.Count == 0)
        {
            Widgets.Text("No items yet.");
        }
        else
        {
            // A deleted or never-set selection falls back to the first item, so the First lookup
            // below always finds a match.
            if (!items.Any(i => i.Item2.Id == _formItemId))
            {
                _formItemId = items[0].Item2.Id;
            }

            ImGui.SetNextItemWidth(170);
            // The closed combo shows only the id. The list shows name and id, because names alone
            // can repeat.
            if (ImGui.BeginCombo("Item##form", _formItemId))
            {
                foreach (var (_, item) in items)
                {
                    if (Widgets.Selectable(item.Name + " (" + item.Id + ")", item.Id == _formItemId))
                    {
                        _formItemId = item.Id;
                    }
                }
                ImGui.EndCombo();
            }

            // This cannot throw, because the guard above makes sure _formItemId names an existing
            // item.
            var (path, dto) = items.First(i => i.Item2.Id == _formItemId);
            Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));
            Form(path, dto, ItemEdits.Fields(dto));
            SuggestItem(path, dto);

            // Class limits are offered only for these three kinds. A null or empty Classes list
            // ticks nothing, which the heading reads as every class.
            if (dto.Kind is "weapon" or "armor" or "bag")
            {
                ImGui.SeparatorText("Only for (none ticked: every class)");
                foreach (var (_, klass) in Content.Session.Classes)
                {
                    var ticked = dto.Classes?.Contains(klass.Id) ?? false;
                    // Checkbox returns true on a click, with ticked already flipped. That new
                    // state only feeds the description, while ToggleClass works from the dto and
                    // the class id.
                    if (Widgets.Checkbox(klass.Name + "##itemclass", ref ticked))
                    {
                        Content.Edit(path, ItemEdits.ToggleClass(dto, klass.Id), $"{klass.Id} {(ticked ? "may" : "may not")} use {path}");
                    }
                }
            }

            ItemPreview(dto);
        }

        ImGui.SeparatorText("New item");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Id##newitem", ref _newItemId, 48);
        Tooltip("Lowercase snake_case, e.g. reedgnaw_tooth. Saved as content/items/<id>.json. Can't be changed later in the editor.");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Name##newitem", ref _newItemName, 64);
        if (Widgets.Button("New##item"))
        {
            CreateItem(null);
        }
        ImGui.SameLine();
        // With no items the duplicate button is disabled. Otherwise FirstOrDefault finds the
        // selected item, which the guard above guaranteed.
        Widgets.BeginDisabled(items.Count == 0);
        if (Widgets.Button("Duplicate " + _formItemId))
        {
            // Passing the existing dto asks CreateItem for a copy. The New button passes null
            // instead.
            CreateItem(items.FirstOrDefault(i => i.Item2.Id == _formItemId).Item2);
        }
        Widgets.EndDisabled();
        if (_newItemMessage is not null)
        {
            Widgets.TextColored(Error, _newItemMessage);
        }
    }

    private void MobAbilities(string path, MobDto mob)
    {
        ImGui.SeparatorText("Abilities (first ready one first)");
        // A null ability list is treated as empty, so the loop and the Contains filter below need
        // no null checks.
        var abilities = mob.Abilities ?? [];
        if (abilities.Count == 0)
        {
            Widgets.TextDisabled("None: it only swings.");
        }
        for (var i = 0; i < abilities.Count; i++)
        {
            // An id with no matching ability yields a default tuple whose Item2 is null, which is
            // shown as "(missing)". The cast time is appended only when CastTicks is above zero.
            var dto = Content.Session.Abilities.FirstOrDefault(a => a.Item2.Id == abilities[i]).Item2;
            Widgets.Text($"{i + 1}. {dto?.Name ?? "(missing)"} ({abilities[i]}){(dto is not null && dto.CastTicks > 0 ? ", " + AbilityText.Seconds(dto.CastTicks) + " cast" : string.Empty)}");
            ImGui.SameLine();
            // The row index in each button id keeps ImGui from treating every row's Up or Remove
            // as the same widget.
            if (Widgets.Button($"Up##mobability{i}"))
            {
                Content.Edit(path, AbilityEdits.MoveMobAbility(mob, i, -1), "move " + abilities[i] + " up in " + path);
            }
            ImGui.SameLine();
            if (Widgets.Button($"Remove##mobability{i}"))
            {
                Content.Edit(path, AbilityEdits.RemoveMobAbility(mob, i), "remove " + abilities[i] + " from " + path);
            }
        }
        ImGui.SetNextItemWidth(170);
        if (ImGui.BeginCombo("Add ability##mob", "(pick one)"))
        {
            // Only abilities targeting an enemy or self, and not already on the mob, are listed,
            // so this picker cannot add the same ability twice.
            foreach (var (_, ability) in Content.Session.Abilities
                         .Where(a => a.Item2.Target is "enemy" or "self" && !abilities.Contains(a.Item2.Id)))
            {
                if (Widgets.Selectable(ability.Name + " (" + ability.Id + ")", false))
                {
                    Content.Edit(path, AbilityEdits.AddMobAbility(mob, ability.Id), "add " + ability.Id + " to " + path);
                }
            }
            ImGui.EndCombo();
        }
        Tooltip("Mob abilities cost nothing. An enemy ability is used on the player it fights when in range; a self ability when it doesn't have that aura. Casts show a cast bar and can be interrupted.");
    }

    private void MobLootTable(string path, MobDto mob)
    {
        ImGui.SetNextItemWidth(170);
        if (ImGui.BeginCombo("Loot table##mob", mob.LootTable ?? "(none)"))
        {
            // The "(none)" sentinel stands for a null LootTable. An edit is recorded only when the
            // pick differs from the current value, so picking the current table again does
            // nothing.
            foreach (var id in new[] { "(none)" }.Concat(Content.Session.LootTables.Select(t => t.Item2.Id)))
            {
                var value = id == "(none)" ? null : id;
                if (Widgets.Selectable(id, value == mob.LootTable) && value != mob.LootTable)
                {
                    Content.Edit(path, LootEdits.SetMobLootTable(mob, value), "loot table = " + id + " in " + path);
                }
            }
            ImGui.EndCombo();
        }
        Tooltip("What it drops (Content > Loot). Every player who helped kill it gets their own roll.");
    }

    /// <summary>One loot table at a time, and the numbers its entries and groups are made of.</summary>
    private void LootForm()
    {
        var tables = Content.Session.LootTables;
        // Item ids are collected once per frame and handed to the entry and group field builders.
        var itemIds = Content.Session.Items.Select(i => i.Item2.Id).ToArray();

        if (tables.Count == 0)
        {
            Widgets.Text("No loot tables yet.");
        }
        else
        {
            if (!tables.Any(t => t.Item2.Id == _formLootId))
            {
                _formLootId = tables[0].Item2.Id;
            }

            ImGui.SetNextItemWidth(170);
            if (ImGui.BeginCombo("Table##loot", _formLootId))
            {
                foreach (var (_, t) in tables)
                {
                    if (Widgets.Selectable(t.Id, t.Id == _formLootId))
                    {
                        _formLootId = t.Id;
                    }
                }
                ImGui.EndCombo();
            }

            var (path, table) = tables.First(t => t.Item2.Id == _formLootId);
            Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));
            // Lists the names of every mob whose LootTable equals this table's id, joined with
            // commas.
            var dropped = string.Join(", ", Content.Session.Mobs.Where(m => m.Item2.LootTable == table.Id).Select(m => m.Item2.Name));
            Widgets.TextDisabled(dropped.Length == 0 ? "No mob drops it yet (Content > Mobs > Loot table)." : "Dropped by: " + dropped);
            Form(path, table, LootEdits.TableFields);
            LootEntries(path, table, itemIds);
            LootGroups(path, table, itemIds);
            LootPreviewPanel(table);
        }

        ImGui.SeparatorText("New loot table");
        ImGui.SetNextItemWidth(160);
        Widgets.InputText("Id##newloot", ref _newLootId, 48);
        Tooltip("Lowercase snake_case, e.g. marsh_biter_common. Saved as content/loot/<id>.json.");
        if (Widgets.Button("New##loot"))
        {
            CreateLootTable(null);
        }
        ImGui.SameLine();
        Widgets.BeginDisabled(tables.Count == 0);
        if (Widgets.Button("Duplicate " + _formLootId))
        {
            CreateLootTable(tables.FirstOrDefault(t => t.Item2.Id == _formLootId).Item2);
        }
        Widgets.EndDisabled();
        if (_newLootMessage is not null)
        {
            Widgets.TextColored(Error, _newLootMessage);
        }
    }

    /// <summary>Every entry, each with its item picked from the list; above the choices that
    /// share a group's single roll.</summary>
    private void LootEntries(string path, LootTableDto table, string[] itemIds)
    {
        ImGui.SeparatorText("Entries (each drops on its own chance)");
        var entryFields = LootEdits.EntryFields(itemIds);
        for (var i = 0; i < table.Entries.Count; i++)
        {
            // Entries push 2000+i and groups push 3000+g, so entry 5 (2005) and group 5 (3005) get
            // distinct ImGui id scopes even when their widgets share labels.
            ImGui.PushID(2000 + i);
            // A C# for loop shares one i across iterations, so the lambda captures this copy.
            // Without it, the callback would see the final value of i.
            var index = i;
            // The second argument is a per-entry key such as "path#entry0", distinct for each
            // entry in each file.
            Fields(path, path + "#entry" + i, table.Entries[i], entryFields,
                changed => LootEdits.SetEntry(table, index, changed));
            if (Widgets.Button($"Remove entry {i + 1}"))
            {
                Content.Edit(path, LootEdits.RemoveEntry(table, index), $"remove entry {i + 1} from {path}");
            }
            ImGui.PopID();
            ImGui.Separator();
        }
        // Because && short-circuits, the Add button is drawn only when there are items to pick.
        // AddItemCombo's SameLine places the button beside the combo.
        if (AddItemCombo("##addLootItem") && Widgets.Button("Add entry"))
        {
            Content.Edit(path, LootEdits.AddEntry(table, _addLootItemId), "add " + _addLootItemId + " to " + path);
        }
    }

    private void LootGroups(string path, LootTableDto table, string[] itemIds)
    {
        ImGui.SeparatorText("Groups (each gives exactly one of its items)");
        var groupItemFields = LootEdits.GroupItemFields(itemIds);
        for (var g = 0; g < table.Groups.Count; g++)
        {
            ImGui.PushID(3000 + g);
            // Copied for the same reason as index in LootEntries: the callback must keep this
            // group's number.
            var group = g;
            ImGui.TextUnformatted("Group " + (g + 1));
            Fields(path, path + "#group" + g, table.Groups[g], LootEdits.GroupFields,
                changed => LootEdits.SetGroup(table, group, changed));
            for (var c = 0; c < table.Groups[g].Items.Count; c++)
            {
                // Nested inside the group's id scope, so choice c of group 0 and choice c of group
                // 1 stay distinct.
                ImGui.PushID(c);
                // Per-iteration copy for the SetChoice and RemoveChoice calls.
                var choice = c;
                Fields(path, path + "#group" + g + "item" + c, table.Groups[g].Items[c], groupItemFields,
                    changed => LootEdits.SetChoice(table, group, choice, changed));
                if (Widgets.Button($"Remove choice {c + 1}"))
                {
                    Content.Edit(path, LootEdits.RemoveChoice(table, group, choice), $"remove choice {c + 1} of group {g + 1} in {path}");
                }
                ImGui.PopID();
            }
            // Every add picker shares _addLootItemId, so a pick in one of them shows in the others
            // as well.
            if (AddItemCombo("##addChoice") && Widgets.Button("Add choice"))
            {
                Content.Edit(path, LootEdits.AddChoice(table, group, _addLootItemId), $"add {_addLootItemId} to group {g + 1} in {path}");
            }
            if (Widgets.Button($"Remove group {g + 1}"))
            {
                Content.Edit(path, LootEdits.RemoveGroup(table, group), $"remove group {g + 1} from {path}");
            }
            ImGui.PopID();
            ImGui.Separator();
        }
        if (AddItemCombo("##addGroupItem") && Widgets.Button("Add group"))
        {
            Content.Edit(path, LootEdits.AddGroup(table, _addLootItemId), "add a group with " + _addLootItemId + " to " + path);
        }
    }

    /// <summary>A picker for the item to add. Returns whether
    /// there's an item to pick at all.</summary>
    private bool AddItemCombo(string id)
    {
        var items = Content.Session.Items;
        if (items.Count == 0)
        {
            Widgets.TextDisabled("No items to add.");
            return false;
        }
        // Resets a stale or empty pick to the first item, so the callers' Add buttons always
        // submit an existing id.
        if (!items.Any(i => i.Item2.Id == _addLootItemId))
        {
            _addLootItemId = items[0].Item2.Id;
        }
        ImGui.SetNextItemWidth(170);
        if (ImGui.BeginCombo(id, _addLootItemId))
        {
            foreach (var (_, item) in items)
            {
                if (Widgets.Selectable(item.Name + " (" + item.Id + ")", item.Id == _addLootItemId))
                {
                    _addLootItemId = item.Id;
                }
            }
            ImGui.EndCombo();
        }
        ImGui.SameLine();
        return true;
    }

    /// <summary>Rolls the table 1,000 times, the way kills would.</summary>
    private void LootPreviewPanel(LootTableDto table)
    {
        ImGui.SeparatorText("Preview");
        // Maps each item id to its stack size for the validator, using ordinal comparison to match
        // ids exactly.
        var stackSizes = Content.Session.Items.ToDictionary(i => i.Item2.Id, i => (int?)i.Item2.StackSize, StringComparer.Ordinal);
        var problems = LootTableValidator.Problems(table, stackSizes, null).ToArray();
        // Any problem is listed in red and the roll button is hidden, so a preview is never rolled
        // for a table the validator rejects.
        if (problems.Length > 0)
        {
            foreach (var problem in problems)
            {
                Widgets.TextColored(Error, problem);
            }
            return;
        }

        if (Widgets.Button("Roll 1,000 times"))
        {
            // Stores the result along with the table it came from, so that a later frame can tell
            // whether it still applies.
            _lootPreview = LootEdits.Preview(table, 1000, 1);
            _lootPreviewFor = table.Id;
        }
        Tooltip("Rolls the table as 1,000 kills would (the game's own roll) and shows what dropped. Change a number and roll again.");

        // The pattern also checks for null. Switching to another table hides the old result, and
        // returning shows it again unless a newer roll replaced it.
        if (_lootPreview is not { } preview || _lootPreviewFor != table.Id)
        {
            return;
        }
        // The invariant culture makes N0 print "1,000" whatever the machine's locale is.
        ImGui.TextUnformatted(string.Create(CultureInfo.InvariantCulture,
            $"{preview.Rolls:N0} kills: {ItemText.Money(preview.Copper)} in all, {preview.AverageCopper:0.#} copper a kill; nothing at all {preview.Nothing:N0} times."));
        foreach (var item in preview.Items)
        {
            var name = Content.Session.Items.FirstOrDefault(i => i.Item2.Id == item.ItemId).Item2?.Name ?? item.ItemId;
            // For an item dropped on 250 of 1,000 kills, 100d * 250 / 1000 gives 25, shown as
            // "25%". The 100d keeps the division in floating point even for whole-number counts.
            ImGui.TextUnformatted(string.Create(CultureInfo.InvariantCulture,
                $"{name}: {item.Kills:N0} kills ({100d * item.Kills / preview.Rolls:0.#}%), {item.Count:N0} in all"));
        }
    }

    private void CreateLootTable(LootTableDto? copyOf)
    {
        // The same trimmed id is used both to create the table and to select it afterwards.
        var id = _newLootId.Trim();
        _newLootMessage = Content.CreateLootTable(id, copyOf);
        // A null message means creation worked: the new table becomes selected and the input is
        // cleared. On failure the typed id stays in the box so it can be corrected.
        if (_newLootMessage is null)
        {
            _formLootId = id;
            _newLootId = string.Empty;
        }
    }
}
