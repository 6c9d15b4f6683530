/*
 * Draws the editor's NPC, quest and vendor-list forms with ImGui. Each form works the same way: it
 * reads the session's current (path, DTO) list, keeps a remembered selection id valid by falling
 * back to the first entry, lets the user pick from a combo, and shows the file path with an
 * unsaved marker. It then hands field descriptors from NpcEdits or QuestEdits to the shared
 * Form/Fields helpers. Cross-references and problems are shown as text lines, and list edits go
 * through Content.Edit with a path and a description. A "New" section then creates entries through
 * Content.Create*, and a non-null returned string is kept as the error message to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImGuiNET;
using Renvevik.Client.Editor;
using Renvevik.Content.Editing;
using Renvevik.Content.Typed;
using static Renvevik.Client.ImGuiUi.Widgets;

namespace Renvevik.Client.ImGuiUi;

/// <summary>
/// <see cref="IEditorUi"/> drawn with ImGui.NET: forms that map ImGui widgets onto the editor's
/// content tools.
/// </summary>
internal sealed partial class ImGuiEditorUi : IEditorUi, IDisposable
{
    /// <summary>
    /// Pick an NPC to edit: its fields, where it is placed in the zone, and the quests it gives and
    /// ends, plus a form to make a new one.
    /// </summary>
    private void NpcForm()
    {
        // Read each time the form is drawn, so NPCs created, duplicated or removed elsewhere show
        // up on the next draw.
        IReadOnlyList<(string Path, NpcDto Dto)> npcs = Content.Session.Npcs;

        if (npcs.Count == 0)
        {
            Widgets.Text("No NPCs yet.");
        }
        else
        {
            // Runs when the remembered id matches no NPC, for example on first draw or after the
            // NPC went away. Falling back to the first entry guarantees the First lookup just
            // below finds a match; First would throw if nothing matched.
            if (npcs.All(n => n.Dto.Id != _formNpcId))
            {
                _formNpcId = npcs[0].Dto.Id;
            }

            ImGui.SetNextItemWidth(170f);

            // The combo preview shows only the id, while each entry shows "Name (id)". A pick
            // takes effect in this same draw, because the lookup below reads _formNpcId after the
            // combo.
            if (ImGui.BeginCombo("NPC##form", _formNpcId))
            {
                foreach ((_, NpcDto listed) in npcs)
                {
                    if (Widgets.Selectable(listed.Name + " (" + listed.Id + ")", listed.Id == _formNpcId))
                    {
                        _formNpcId = listed.Id;
                    }
                }

                ImGui.EndCombo();
            }

            (string path, NpcDto npc) = npcs.First(n => n.Dto.Id == _formNpcId);
            // The "  (unsaved)" suffix appears whenever the session reports edits to this file
            // that are not yet saved.
            Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));

            // Vendor and class ids are gathered from the session on every draw, so the choices
            // passed to the field descriptors follow the current lists.
            Form(path, npc, NpcEdits.Fields(
                     npc,
                     Content.Session.Vendors.Select(v => v.Vendor.Id).ToArray(),
                     Content.Session.Classes.Select(c => c.Class.Id).ToArray()));

            // Collects the ids of zone placements whose Npc is this NPC, treating a null placement
            // array as empty. For example, placements p1 and p2 of this NPC give "Placed: p1, p2".
            string spawned = string.Join(", ",
                                         (Content.Zone.Npcs ?? Array.Empty<NpcPlacementDto>())
                                         .Where(p => p.Npc == npc.Id)
                                         .Select(p => p.Id));

            Widgets.TextDisabled(spawned.Length == 0
                                     ? "Not placed in the zone yet (Commands > Place NPC)."
                                     : "Placed: " + spawned);

            // QuestsOf scans every quest for this NPC id and returns the quests it gives and the
            // quests it ends as two id lists.
            QuestDto[] quests = Content.Session.Quests.Select(q => q.Quest).ToArray();
            (IReadOnlyList<string> gives, IReadOnlyList<string> ends) = QuestEdits.QuestsOf(npc.Id, quests);

            Widgets.TextDisabled(gives.Count == 0
                                     ? "Gives no quests (Content > Quests > Given by)."
                                     : "Gives: " + string.Join(", ", gives));

            Widgets.TextDisabled(ends.Count == 0
                                     ? "No quests end here."
                                     : "Quests end here: " + string.Join(", ", ends));

            // The NPC is checked against the known vendor ids, the known class ids and the NPC ids
            // that quests use. Each problem found is drawn as its own line in the error colour.
            foreach (string problem in NpcEdits.Problems(npc, Content.Session.Vendors.Select(v => v.Vendor.Id),
                                                         Content.Session.Classes.Select(c => c.Class.Id),
                                                         NpcEdits.QuestNpcs(quests)))
            {
                Widgets.TextColored(Error, problem);
            }
        }

        // The creation section is drawn even when there are no NPCs, so the first one can be made
        // here.
        ImGui.SeparatorText("New NPC");
        ImGui.SetNextItemWidth(160f);
        InputText("Id##newnpc", ref _newNpcId, 48);
        Tooltip("Lowercase snake_case, e.g. peddler. Saved as content/npcs/<id>.json.");
        ImGui.SetNextItemWidth(160f);
        InputText("Name##newnpc", ref _newNpcName, 40);

        if (Button("New##npc"))
        {
            CreateNpc(null);
        }

        ImGui.SameLine();
        // With no NPCs there is nothing to copy, and the remembered id may be stale. Disabling the
        // button keeps the FirstOrDefault below from running without a match.
        BeginDisabled(npcs.Count == 0);

        if (Button("Duplicate " + _formNpcId))
        {
            CreateNpc(npcs.FirstOrDefault(n => n.Dto.Id == _formNpcId).Dto);
        }

        EndDisabled();

        // The message stays on screen until the next create attempt replaces or clears it.
        if (_newNpcMessage != null)
        {
            Widgets.TextColored(Error, _newNpcMessage);
        }
    }

    /// <summary>
    /// Trims the id but not the name before creating. A null result means success: the new NPC is
    /// selected in the form and in the editor's Place NPC command, and both inputs are cleared. On
    /// failure the inputs are kept so the user can correct them.
    /// </summary>
    private void CreateNpc(NpcDto copyOf)
    {
        string id = _newNpcId.Trim();
        _newNpcMessage = Content.CreateNpc(id, _newNpcName, copyOf);

        if (_newNpcMessage == null)
        {
            _formNpcId = id;
            _editor.PlaceNpcId = id; // ready to Place NPC
            _newNpcId = string.Empty;
            _newNpcName = string.Empty;
        }
    }

    /// <summary>
    /// Pick a quest to edit: who gives it, what it needs, in what order, and what it pays. The
    /// chain list at the bottom shows how quests hand off to one another.
    /// </summary>
    private void QuestForm()
    {
        IReadOnlyList<(string Path, QuestDto Dto)> quests = Content.Session.Quests;
        // NPC ids feed the giver choices, the talk-to objectives and the enabling of the New and
        // Duplicate buttons.
        string[] npcIds = Content.Session.Npcs.Select(n => n.Npc.Id).ToArray();

        if (quests.Count == 0)
        {
            Widgets.Text("No quests yet.");
        }
        else
        {
            // Same fallback as the NPC form: it keeps the First lookup that follows from throwing.
            if (quests.All(q => q.Dto.Id != _formQuestId))
            {
                _formQuestId = quests[0].Dto.Id;
            }

            ImGui.SetNextItemWidth(220f);

            if (ImGui.BeginCombo("Quest##form", _formQuestId))
            {
                foreach ((_, QuestDto listed) in quests)
                {
                    if (Widgets.Selectable(listed.Name + " (" + listed.Id + ")", listed.Id == _formQuestId))
                    {
                        _formQuestId = listed.Id;
                    }
                }

                ImGui.EndCombo();
            }

            (string path, QuestDto quest) = quests.First(q => q.Dto.Id == _formQuestId);
            Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));

            // Sends the progression maximum level to QuestEdits.Fields together with the NPC ids
            // and all quest ids.
            int maxLevel = Content.Session.Progression.Item2.MaxLevel;

            Form(path, quest, QuestEdits.Fields(
                     quest,
                     npcIds,
                     [.. quests.Select(q => q.Dto.Id)],
                     maxLevel));

            // Uses an ordinal prefix match, so only an exact, case-sensitive "PLACEHOLDER:" at the
            // start of any of the four texts triggers the note.
            if (new[] { quest.Summary, quest.OfferText, quest.ProgressText, quest.DoneText }
                .Any(text => text.StartsWith("PLACEHOLDER:", StringComparison.Ordinal)))
            {
                Widgets.TextDisabled("Some text is still PLACEHOLDER (the director writes the real text).");
            }

            // Sections are drawn in this order: objectives, then the accept parcel list, then the
            // fixed rewards, then the choice rewards.
            QuestObjectives(path, quest, npcIds);
            QuestItems(path, quest, QuestItemList.Provided, "Given when accepted (a deliver quest's parcel)");
            QuestItems(path, quest, QuestItemList.Rewards, "Rewards: always given");
            QuestItems(path, quest, QuestItemList.RewardChoices, "Rewards: choose one (2 to 6)");

            // Problems are checked against the session's quest references and the full quest list.
            foreach (string problem in QuestEdits.Problems(quest, Content.Session.QuestReferences(),
                                                           quests.Select(q => q.Dto)))
            {
                Widgets.TextColored(Error, problem);
            }

            ImGui.SeparatorText("Chains");

            // Each row's indent comes from its depth: depth 0 has none, and depth d gets (d-1)*4
            // spaces followed by "-> ". For example, depth 2 gives four spaces and then "-> ".
            foreach (QuestChainRow row in QuestEdits.Chains(quests.Select(q => q.Dto)))
            {
                // Rows are built from this same quest list, so First finds each row's quest.
                string name = quests.First(q => q.Dto.Id == row.QuestId).Dto.Name;
                string indent = row.Depth == 0 ? string.Empty : new string(' ', (row.Depth - 1) * 4) + "-> ";
                string line = $"{indent}{name} ({row.QuestId}){(row.InLoop ? "  (in a loop!)" : string.Empty)}";

                // Rows in a loop are drawn in red and cannot be selected. Other rows use
                // "###chain"+id, so their ImGui id depends only on the quest id and not on the
                // shown text.
                if (row.InLoop)
                {
                    Widgets.TextColored(Error, line);
                }
                else if (Widgets.Selectable(line + "###chain" + row.QuestId, row.QuestId == _formQuestId))
                {
                    _formQuestId = row.QuestId;
                }
            }
        }

        ImGui.SeparatorText("New quest");
        ImGui.SetNextItemWidth(160f);
        InputText("Id##newquest", ref _newQuestId, 48);
        Tooltip("Lowercase snake_case, e.g. reedgnaw_cull. Saved as content/quests/<id>.json."
                + " Its texts start with PLACEHOLDER:.");
        ImGui.SetNextItemWidth(160f);
        InputText("Name##newquest", ref _newQuestName, 60);

        // A new quest needs a giver, so New is disabled when there are no NPCs.
        BeginDisabled(npcIds.Length == 0);

        if (Button("New##quest"))
        {
            CreateQuest(null, npcIds);
        }

        EndDisabled();
        ImGui.SameLine();
        // Duplicate needs both a quest to copy and an NPC to give it.
        BeginDisabled(quests.Count == 0 || npcIds.Length == 0);

        if (Button("Duplicate " + _formQuestId))
        {
            CreateQuest(quests.FirstOrDefault(q => q.Dto.Id == _formQuestId).Dto, npcIds);
        }

        EndDisabled();

        if (_newQuestMessage != null)
        {
            Widgets.TextColored(Error, _newQuestMessage);
        }
    }

    private void CreateQuest(QuestDto copyOf, IReadOnlyList<string> npcIds)
    {
        string id = _newQuestId.Trim();
        // New quests are given by the NPC open in the NPC form when it still exists, and otherwise
        // by the first NPC. The New and Duplicate buttons are disabled when there are no NPCs, so
        // npcIds[0] is there.
        string giver = npcIds.Contains(_formNpcId) ? _formNpcId : npcIds[0];
        // A null result means the quest was created; it is then selected in the form and the
        // inputs are cleared.
        _newQuestMessage = Content.CreateQuest(id, _newQuestName, giver, copyOf);

        if (_newQuestMessage == null)
        {
            _formQuestId = id;
            _newQuestId = string.Empty;
            _newQuestName = string.Empty;
        }
    }

    /// <summary>The objective list: its fields, reorder, remove, and add one of a chosen kind.</summary>
    private void QuestObjectives(string path, QuestDto quest, IReadOnlyList<string> npcIds)
    {
        ImGui.SeparatorText("Objectives");

        // These id lists fill the objective pickers, and their first entries seed newly added
        // objectives.
        string[] mobIds = Content.Session.Mobs.Select(m => m.Mob.Id).ToArray();
        string[] itemIds = Content.Session.Items.Select(i => i.Item.Id).ToArray();

        if (quest.Objectives.Count == 0)
        {
            Widgets.TextDisabled("None: done as soon as it is accepted (turn it in).");
        }

        for (int i = 0; i < quest.Objectives.Count; i++)
        {
            // Copies the loop variable so each lambda and edit below captures this iteration's
            // index. A captured for-loop variable would be shared across every iteration.
            int index = i;
            // Starts the ID range at 5000 to keep objective widgets apart from the quest item
            // widgets in the 6000s, since they repeat the same labels.
            ImGui.PushID(5000 + i);

            QuestObjectiveDto objective = quest.Objectives[i];

            // The callback turns an edited objective into a new quest with that objective replaced
            // at this index.
            Fields(path, $"{path}#objective{i}", objective,
                   QuestEdits.ObjectiveFields(objective, mobIds, itemIds, npcIds),
                   changed => QuestEdits.SetObjective(quest, index, changed));

            if (Button($"Remove objective {i + 1}"))
            {
                // The edit description counts objectives from 1, matching the button label.
                Content.Edit(path, QuestEdits.RemoveObjective(quest, index), $"remove objective {index + 1} from {path}");
            }

            ImGui.PopID();
            ImGui.Separator();
        }

        // Once a quest has 8 objectives, every Add button is disabled; the inner BeginDisabled
        // calls nest inside this one.
        BeginDisabled(quest.Objectives.Count >= 8);

        foreach ((string kind, string label, string firstId) in new[]
        {
            ("kill", "Add kill", mobIds.FirstOrDefault()),
            ("collect", "Add collect", itemIds.FirstOrDefault()),
            ("talkTo", "Add talk to", npcIds.FirstOrDefault()),
        })
        {
            (string objectiveKind, string objectiveLabel, string objectiveFirstId) = (kind, label, firstId);
            // A kind's button is disabled when its id list is empty, because FirstOrDefault then
            // returns null and there is no id to seed the objective with.
            BeginDisabled(objectiveFirstId == null);

            if (Button(objectiveLabel + "##objective"))
            {
                Content.Edit(path, QuestEdits.AddObjective(quest, objectiveKind, objectiveFirstId),
                             $"add a {objectiveKind} objective to {path}");
            }

            EndDisabled();
            ImGui.SameLine();
        }

        // Each button is followed by SameLine, so NewLine ends the button row.
        ImGui.NewLine();
        EndDisabled();
    }

    /// <summary>One reward or accept list: its entries, remove, and add from the item list.</summary>
    private void QuestItems(string path, QuestDto quest, QuestItemList which, string title)
    {
        ImGui.SeparatorText(title);

        string[] itemIds = Content.Session.Items.Select(i => i.Item.Id).ToArray();
        // Items returns whichever of the quest's three lists is selected by which.
        IReadOnlyList<QuestItemDto> items = QuestEdits.Items(quest, which);

        for (int i = 0; i < items.Count; i++)
        {
            int index = i;
            // Gives each list its own block of ids: for example, a list whose enum value is 2 puts
            // its fourth entry at 6203. Blocks stay apart while a list holds fewer than 100
            // entries, and Add stops at 6.
            ImGui.PushID(6000 + ((int)which * 100) + i);

            Fields(path, $"{path}#{which}{i}", items[i], QuestEdits.ItemFields(itemIds),
                   changed => QuestEdits.SetItem(quest, which, index, changed));

            if (Button($"Remove {which} {i + 1}"))
            {
                Content.Edit(path, QuestEdits.RemoveItem(quest, which, index), $"remove {which} item {index + 1} from {path}");
            }

            ImGui.PopID();
        }

        // With no items in the session there is nothing to add, so the add row is skipped
        // entirely.
        if (itemIds.Length == 0)
        {
            return;
        }

        // One picked id is shared by all three lists; if it no longer exists, it falls back to the
        // first item.
        if (!itemIds.Contains(_addQuestItemId))
        {
            _addQuestItemId = itemIds[0];
        }

        // Pushes a separate ID scope for each list's add row, so the three "##addquestitem" combos
        // and "Add" buttons do not collide.
        ImGui.PushID(6900 + (int)which);
        ImGui.SetNextItemWidth(170f);

        if (ImGui.BeginCombo("##addquestitem", _addQuestItemId))
        {
            foreach (string id in itemIds)
            {
                if (Widgets.Selectable(id, id == _addQuestItemId))
                {
                    _addQuestItemId = id;
                }
            }

            ImGui.EndCombo();
        }

        ImGui.SameLine();
        // Each list is capped at 6 entries.
        BeginDisabled(items.Count >= 6);

        if (Button("Add"))
        {
            Content.Edit(path, QuestEdits.AddItem(quest, which, _addQuestItemId), $"add {_addQuestItemId} to {path} ({which})");
        }

        EndDisabled();
        ImGui.PopID();
    }

    /// <summary>Pick a vendor list to edit: its items, and which NPCs sell it.</summary>
    private void VendorForm()
    {
        IReadOnlyList<(string Path, VendorDto Dto)> vendors = Content.Session.Vendors;

        if (vendors.Count == 0)
        {
            Widgets.Text("No vendor lists yet.");
        }
        else
        {
            // Same fallback to the first entry, so the First lookup below always finds a match.
            if (vendors.All(v => v.Dto.Id != _formVendorId))
            {
                _formVendorId = vendors[0].Dto.Id;
            }

            ImGui.SetNextItemWidth(170f);

            if (ImGui.BeginCombo("List##vendor", _formVendorId))
            {
                foreach ((_, VendorDto listed) in vendors)
                {
                    if (Widgets.Selectable(listed.Id, listed.Id == _formVendorId))
                    {
                        _formVendorId = listed.Id;
                    }
                }

                ImGui.EndCombo();
            }

            (string path, VendorDto vendor) = vendors.First(v => v.Dto.Id == _formVendorId);
            Widgets.TextDisabled(path + (Content.Session.IsUnsaved(path) ? "  (unsaved)" : string.Empty));

            // Lists the names of NPCs whose Vendor field equals this list's id.
            string soldBy = string.Join(", ",
                                        Content.Session.Npcs.Where(n => n.Npc.Vendor == vendor.Id).Select(n => n.Npc.Name));
            Widgets.TextDisabled(soldBy.Length == 0
                                     ? "No NPC sells it yet (Content > NPCs > Sells from)."
                                     : "Sold by: " + soldBy);

            VendorItems(path, vendor);
        }

        ImGui.SeparatorText("New vendor list");
        ImGui.SetNextItemWidth(160f);
        InputText("Id##newvendor", ref _newVendorId, 48);
        Tooltip("Lowercase snake_case, e.g. training_field_goods. Saved as content/vendors/<id>.json.");

        if (Button("New##vendor"))
        {
            CreateVendor(null);
        }

        ImGui.SameLine();
        // Duplicate needs an existing vendor list to copy.
        BeginDisabled(vendors.Count == 0);

        if (Button("Duplicate " + _formVendorId))
        {
            CreateVendor(vendors.FirstOrDefault(v => v.Dto.Id == _formVendorId).Dto);
        }

        EndDisabled();

        if (_newVendorMessage != null)
        {
            Widgets.TextColored(Error, _newVendorMessage);
        }
    }
}
