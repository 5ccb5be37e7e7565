/*
 * Builds the rows and the spawn dialog of the Hex window. Each row builder registers a cleanup
 * list and an update delegate under its rect in the shared cleanup and updates maps. It runs the
 * update once at once, and the update re-reads the stored value and the permission query, then
 * greys controls out with the refusal in their tooltips. Changes go through
 * Plugin.Settings.SetPreference, HexSkills.Set or HexSpawn.Request, and their result text goes to
 * Result. SpawnEditor opens a modal dialog that owns its controls and asks for confirmation of
 * large amounts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Hex.Runtime.Native;
using UnityEngine;
using UnityEngine.UI;
using UI = ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Hex.Runtime;

// HexWindow's row builders: preference, radius and skill rows, and the spawn editor.
internal static partial class HexWindow
{
    /// <summary>
    /// The category each preference row is decided under, as its cheat is tagged: feature switches
    /// follow their feature.
    /// </summary>
    static MischiefCategory PreferenceCategory(string key) => key switch
    {
        "unlimited_stamina" or "unlimited_eitr" or "disable_durability_loss" or "disable_food_degradation" or
            "no_carry_limit" or "custom_carry_weight" or "quick_actions" => MischiefCategory.Resource,
        "keep_items" or "keep_food" or "keep_skills" or "keep_status_effects" or "skill_editor" or
            "achievements_despite_cheats" or "clear_inventory_marks" or "clear_container_marks" or
            "clear_drop_marks" => MischiefCategory.SkillsAndInventory,
        "god_mode" or "super_knockback" or "party_hits" => MischiefCategory.Combat,
        "esp" or "map_tools" => MischiefCategory.Reveal,
        "debug_tools" => MischiefCategory.World,
        "spawning" => MischiefCategory.Item,
        _ => MischiefCategory.Movement
    };

    /// <summary>
    /// A bool shows as the localized on/off; an int uses invariant digits, so 1500 shows as "1500".
    /// </summary>
    static string Shown(object value) => value is bool flag ? Ui(flag ? "on" : "off") :
        Convert.ToString(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Always reports something: the set message with the new value, or the denial.
    /// </summary>
    static void Write(string key, object value) =>
        Result(Plugin.Settings.SetPreference(key, value) ? HexText.Format("ui_preference_set", Label(key), Shown(value)) :
            HexText.Text("actions_denied"));

    /// <summary>
    /// Every row's title sits at the same place and size.
    /// </summary>
    static TMPro.TMP_Text Title(RectTransform rect, string text) =>
        UI.KitAlmanacDialog.Label(rect, "Title", text, new(0f, -4f), new(370f, 32f), 18f);

    /// <summary>
    /// Makes a number's parts usable or not, with the refusal in their tooltips.
    /// </summary>
    static void Usable(UI.KitAlmanacNumber number, BlockedOption option, bool usable, string title, string purpose)
    {
        // The decision from Less also governs the field and the slider, so all four parts are
        // usable or not together.
        KitControlDecision decision = KitButton.Block(number.Less, option, usable);
        KitButton.Block(number.More, option, usable);
        number.Field.Input.interactable = decision.Interactable;
        if (number.Slider != null) number.Slider.interactable = decision.Interactable;
        NumberHelp(number, title, purpose, decision.Tooltip);
    }

    /// <summary>
    /// A setting row: a toggle for a bool, a number with a reset button for an int (the time row
    /// also gets its preset buttons). Values go through SetPreference; each Tick shows the stored
    /// value and whether Hex, the player and the policy allow a change.
    /// </summary>
    static void BindPreference(RectTransform rect, string key, ConfigEntryBase entry)
    {
        // Each row starts a fresh cleanup list; the controls created below add their Dispose to
        // it.
        cleanup[rect] = new();
        string title = Label(key), purpose = HexText.Text(key);
        // The category is what the permission query is asked under on every update.
        MischiefCategory category = PreferenceCategory(key);
        Title(rect, title);
        UI.KitAlmanacDialog.Label(rect, "About", purpose, new(0f, -40f), new(370f, 48f), 13f);
        Action<BlockedOption, bool> refresh;
        if (entry.SettingType == typeof(bool))
        {
            // A click writes through Write; the next update sets the toggle back to the stored
            // value, so a refused write flips it back.
            UI.KitToggle toggle = UI.KitToggle.Create(rect, "Value", (bool)entry.BoxedValue, value => Write(key, value),
                new(HexMenu.ValueX, -4f), new(250f, 32f), Ui("on"), Ui("off"));
            toggle.Tooltip(title, purpose);
            cleanup[rect].Add(toggle.Dispose);
            refresh = (option, usable) =>
            {
                toggle.SetValue((bool)entry.BoxedValue);
                // A refusal reason appears only when the policy forbids the change; when Hex is
                // off or the player is not owned, the toggle is greyed without a reason.
                toggle.SetUsable(usable && option.Allowed, option.Allowed ? "" : CyribexBlockedOptions.Reason(option.Reason));
            };
        }
        else
        {
            // Null when the entry has no int range; the number then spans 0–99999.
            AcceptableValueRange<int> range = entry.Description.AcceptableValues as AcceptableValueRange<int>;
            // Reset writes the entry's default through the same path as any other change, so it
            // can be refused too.
            Button reset = UI.KitButton.Create(rect, "Reset", Ui("reset"), () => Write(key, entry.DefaultValue),
                new(HexMenu.RowEnd - 68f, -4f), new(68f, 34f));
            // The reset button ends at the row's end and the value field takes what is left.
            (float X, float Width) span = HexMenu.ResetSpan(CaptionWidth(reset));
            UI.KitAlmanacDialog.Place((RectTransform)reset.transform, new(span.X, -4f), new(span.Width, 34f));
            UI.KitAlmanacNumber number = UI.KitAlmanacNumber.Create(rect, "Value", (int)entry.BoxedValue,
                range?.MinValue ?? 0, range?.MaxValue ?? 99999, value => Write(key, value),
                new(HexMenu.ValueX, -4f), new(HexMenu.ValueWidth(260f, span.X), 34f));
            cleanup[rect].Add(number.Dispose);
            // Only the time row gets preset buttons; the returned action refreshes them with the
            // row.
            Action presets = key == "local_time_minute" ? TimePresetButtons(rect) : null;
            refresh = (option, usable) =>
            {
                number.SetValue((int)entry.BoxedValue);
                Usable(number, option, usable, title, purpose);
                Help(reset.gameObject, Ui("reset"), HexText.Text("help_reset"),
                    KitButton.Block(reset, option, usable).Tooltip);
                presets?.Invoke();
            };
        }
        // Each update asks the policy again and treats the row as usable only while Hex is enabled
        // and HexMovement.Owned accepts the local player.
        updates[rect] = () => refresh(CyribexMischief.Query("com.cyribex.hex", key, category),
            Plugin.Settings.Enabled.Value && HexMovement.Owned(Player.m_localPlayer));
        updates[rect]();
        // Focus uses the preference key as the row's id.
        Focus(rect, key);
    }

    /// <summary>
    /// The radius used by debug kill, drops and tame, kept within HexOwnerData's bounds.
    /// </summary>
    static void BindRadius(RectTransform rect)
    {
        // Changes only the window's debugRadius, not a config entry; the HexOwnerData bounds are
        // cast to int for the number.
        cleanup[rect] = new();
        string title = Label("debug_radius"), purpose = HexText.Text("help_debug_radius");
        Title(rect, title);
        UI.KitAlmanacNumber number = UI.KitAlmanacNumber.Create(rect, "Radius", debugRadius,
            (int)HexOwnerData.MinRadius, (int)HexOwnerData.MaxRadius,
            value => { debugRadius = value; Result(HexText.Format("debug_radius_set", value)); },
            new(HexMenu.ValueX, -4f), new(300f, 34f));
        cleanup[rect].Add(number.Dispose);
        updates[rect] = () =>
        {
            number.SetValue(debugRadius);
            // Asked under Combat and usable only while HexDebug.Tools is true and the player is
            // owned.
            Usable(number, CyribexMischief.Query("com.cyribex.hex", "debug_radius", MischiefCategory.Combat),
                HexDebug.Tools && HexMovement.Owned(Player.m_localPlayer), title, purpose);
        };
        updates[rect]();
        Focus(rect, "debug:radius");
    }

    /// <summary>
    /// A skill row: its name, its live level and a number that sets the level through HexSkills.
    /// </summary>
    static void BindSkill(RectTransform rect, HexSkills.Row row)
    {
        cleanup[rect] = new();
        Title(rect, row.Name);
        // Shows the live level with up to two decimals (18.456 shows as "18.46"), while the number
        // holds the truncated 18.
        TMPro.TMP_Text level = UI.KitAlmanacDialog.Label(rect, "Level", "", new(0f, -40f), new(370f, 28f), 14f);
        UI.KitAlmanacNumber number = UI.KitAlmanacNumber.Create(rect, "Value", (int)row.Level, 0, 100,
            value => Result(HexSkills.Set(row.Identity, value)), new(HexMenu.ValueX, -4f), new(300f, 34f));
        cleanup[rect].Add(number.Dispose);
        updates[rect] = () =>
        {
            // Falls back to the row's own level when there is no local player or its skill data
            // lacks this type.
            float current = row.Level;
            Skills skills = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
            if (skills?.m_skillData != null && skills.m_skillData.TryGetValue(row.Type, out Skills.Skill skill) && skill != null)
                current = skill.m_level;
            level.text = HexText.Format("skills_level", current.ToString("0.##", CultureInfo.InvariantCulture));
            number.SetValue((int)current);
            // Needs Hex enabled, the skill editor on and the player owned, besides the policy.
            Usable(number, CyribexMischief.Query("com.cyribex.hex", "Skills.Edit", MischiefCategory.SkillsAndInventory),
                Plugin.Settings.Enabled.Value && Plugin.Settings.SkillEditor.Value && HexMovement.Owned(Player.m_localPlayer),
                row.Name, HexText.Text("help_skill"));
        };
        updates[rect]();
        // The id is "skill:" followed by the skill type's numeric value.
        Focus(rect, "skill:" + (int)row.Type);
    }

    /// <summary>
    /// The spawn dialog of a catalog entry: level, amount and tame/wild (creatures) or
    /// inventory/drop (items). Amounts over ConfirmSpawnAbove are confirmed before the request.
    /// </summary>
    static void SpawnEditor(HexSpawnCatalog.Entry entry)
    {
        // Opens only over an existing window and never over another dialog.
        if (window == null || UI.KitAlmanacDialog.Active != null) return;
        // modeOn means tame for a creature and inventory for an item.
        bool creature = entry.Kind == HexSpawnKind.Creature, modeOn = false;
        int level = 1, amount = 1;
        UI.KitAlmanacDialog dialog = UI.KitAlmanacDialog.Create(window, entry.Name, new(560f, 300f));
        if (dialog == null) return;
        UI.KitAlmanacDialog.Label(dialog.Panel, "Identity", entry.Identity, new(20f, -50f), new(520f, 28f), 14f);
        UI.KitAlmanacDialog.Label(dialog.Panel, "LevelLabel", Ui("level"), new(20f, -90f), new(160f, 34f), 16f);
        // Creatures go up to MaxCreatureLevel; items go up to their MaxQuality, but at least 1.
        UI.KitAlmanacNumber levels = UI.KitAlmanacNumber.Create(dialog.Panel, "Level", 1, 1,
            creature ? HexSpawnData.MaxCreatureLevel : Math.Max(1, entry.MaxQuality), value => level = value,
            new(190f, -90f), new(350f, 34f));
        UI.KitAlmanacDialog.Label(dialog.Panel, "AmountLabel", Ui("amount"), new(20f, -140f), new(160f, 34f), 16f);
        UI.KitAlmanacNumber amounts = UI.KitAlmanacNumber.Create(dialog.Panel, "Amount", 1, 1, HexSpawnData.MaxAmount,
            value => amount = value, new(190f, -140f), new(350f, 34f));
        UI.KitToggle mode = UI.KitToggle.Create(dialog.Panel, "Mode", false, value => modeOn = value,
            new(190f, -190f), new(350f, 32f), Ui(creature ? "tame" : "inventory"), Ui(creature ? "wild" : "drop"));
        mode.Tooltip(Ui("spawn"), HexText.Text(creature ? "help_spawn_tame" : "help_spawn_inventory"));
        // An untameable creature's toggle is greyed with a reason, so modeOn stays false and the
        // spawn is wild.
        if (creature && !entry.Tameable) mode.SetUsable(false, HexText.Text("spawn_not_tameable"));
        // The dialog disposes these controls when it closes.
        dialog.Own(levels.Dispose);
        dialog.Own(amounts.Dispose);
        dialog.Own(mode.Dispose);
        NumberHelp(levels, Ui("level"), HexText.Text("help_spawn_level"));
        NumberHelp(amounts, Ui("amount"), HexText.Text("help_spawn_amount"));
        Button spawn = UI.KitButton.Create(dialog.Panel, "Spawn", Ui("spawn"), () =>
        {
            // Takes the values current at the press; the tame flag is only set for creatures and
            // the inventory flag only for items.
            HexSpawnRequest request = new(entry.Kind, entry.Identity, amount, level, creature && modeOn, !creature && modeOn);
            // The dialog closes before the spawn or its confirmation runs.
            dialog.Dispose();
            // With ConfirmSpawnAbove at 50, an amount of 50 spawns at once while 51 asks first;
            // the confirmed request passes true.
            if (amount <= Plugin.Settings.ConfirmSpawnAbove.Value) { Result(HexSpawn.Request(request)); return; }
            UI.KitAlmanacTextEditor.Confirm(window, Ui("spawn"), HexText.Format("spawn_confirm_body", amount, entry.Name),
                () => Result(HexSpawn.Request(request, true)));
        }, new(340f, -240f), new(200f, 34f));
        Help(spawn.gameObject, Ui("spawn"), HexText.Text("help_spawn_editor"));
        // The four controls form one focus column in order: level, amount, mode, spawn.
        dialog.Window.Focusable(levels.Field.Input, 0, 0);
        dialog.Window.Focusable(amounts.Field.Input, 0, 1);
        dialog.Window.Focusable(mode.Button, 0, 2);
        dialog.Window.Focusable(spawn, 0, 3);
    }
}
