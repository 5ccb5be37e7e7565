/*
 * Lists the local player's native and registered custom skills and sets a native skill's level,
 * both behind a permission gate. Catalog merges the two definition sources into sorted Row
 * snapshots; List formats them, and Set matches one row by identity, enum name or number before
 * writing level and accumulator. Allowed runs the settings checks and the mischief permission
 * check before each catalog build and again just before Set writes.
 */
using ZalraRia.Cyribex.Crucible;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ZalraRia.Hex.Runtime.Native;

internal static class HexSkills {
    // Enumerate against game data rather than a frozen, guessed list.
    internal readonly struct Row {
        internal readonly Skills.SkillType Type;
        internal readonly string Identity;
        internal readonly string Name;
        internal readonly float Level;
        internal readonly float Accumulator;
        internal readonly Sprite Icon;

        internal Row(Skills.SkillDef definition, string identity, string name, Skills.Skill progress) {
            Type = definition.m_skill; Identity = identity; Name = name; Icon = definition.m_icon;
            Level = progress != null ? progress.m_level : 0f;
            Accumulator = progress != null ? progress.m_accumulator : 0f;
        }
    }

    internal static void Initialize() => CyribexMischief.Cheats.Tag("com.cyribex.hex", "Skills.Edit", MischiefCategory.SkillsAndInventory);

    private static bool Allowed(out string message) {
        // This text also stays in message when the gate passes but Catalog later finds no skill
        // data.
        message = HexText.Text("skills_unavailable");
        if (!Plugin.Ready || !Plugin.Active || Plugin.Settings?.Enabled.Value != true ||
            !Plugin.Settings.SkillEditor.Value || !HexMovement.Owned(Player.m_localPlayer)) return false;
        // Failed settings checks give the unavailable text; a refusal by TryUse gives the denied
        // text.
        if (CyribexMischief.TryUse("com.cyribex.hex", "Skills.Edit", MischiefCategory.SkillsAndInventory, HexText.Text("skills_label"))) return true;
        message = HexText.Text("actions_denied");
        return false;
    }

    internal static bool Catalog(out IReadOnlyList<Row> rows, out string message) {
        rows = Array.Empty<Row>();
        if (!Allowed(out message)) return false;
        Skills native = Player.m_localPlayer.GetSkills();
        if (native == null || native.m_skills == null) return false;
        Dictionary<Skills.SkillType, CyribexSkill> custom = CyribexSkills.All
            .Where(skill => skill.Registered).ToDictionary(skill => skill.Type);
        // Native definitions come first, so when a custom skill shares a type, group.First keeps
        // the native definition while identity and fallback name still come from the custom skill.
        rows = native.m_skills.Concat(custom.Values.Select(skill => skill.GameDefinition))
            .Where(def => def != null && (int)def.m_skill > 0 && (int)def.m_skill != 999)
            .GroupBy(def => def.m_skill)
            .Select(group => {
                Skills.SkillDef definition = group.First();
                Skills.SkillType type = definition.m_skill;
                string identity = custom.TryGetValue(type, out CyribexSkill skill) ? skill.Definition.Identity : type.ToString();
                string nativeKey = "$skill_" + type.ToString().ToLowerInvariant();
                // Localize returns the key itself when there is no translation; that or a blank
                // result falls back to the custom name, then the identity.
                string name = Localization.instance != null ? Localization.instance.Localize(nativeKey) : identity;
                if (name == nativeKey || string.IsNullOrWhiteSpace(name)) name = skill?.Definition.Name ?? identity;
                // Untrained skills have no m_skillData entry, leaving progress null and the row at
                // zero.
                native.m_skillData.TryGetValue(type, out Skills.Skill progress);
                return new Row(definition, identity, name, progress);
            })
            // The native name catalog is not an ordinal guarantee, so never inherit its sequence.
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(row => (int)row.Type)
            .ToArray();
        message = "";
        return true;
    }

    internal static string List() {
        if (!Catalog(out IReadOnlyList<Row> rows, out string message)) return message;
        // Each row shows numeric type, identity, localized name and level with up to three
        // decimals in invariant culture, such as 20.5.
        return rows.Count == 0 ? HexText.Text("skills_empty")
            : string.Join("\n", rows.Select(row => HexText.Format("skills_row",
                ((int)row.Type).ToString(CultureInfo.InvariantCulture), row.Identity, row.Name,
                row.Level.ToString("0.###", CultureInfo.InvariantCulture))));
    }

    internal static string Set(string identity, float level) {
        // NaN, infinities and levels outside 0 to SkillMath.MaxLevel are rejected before any
        // permission check.
        if (float.IsNaN(level) || float.IsInfinity(level) || level < 0f || level > SkillMath.MaxLevel)
            return HexText.Text("skills_level_invalid");
        if (!Catalog(out IReadOnlyList<Row> rows, out string message)) return message;
        // Accepts the identity or enum name ignoring case, or the exact decimal type number; zero
        // or several matches both report unknown.
        Row[] matches = rows.Where(row => row.Identity.Equals(identity, StringComparison.OrdinalIgnoreCase) ||
            row.Type.ToString().Equals(identity, StringComparison.OrdinalIgnoreCase) ||
            ((int)row.Type).ToString(CultureInfo.InvariantCulture) == identity).ToArray();
        if (matches.Length != 1) return HexText.Text("skills_unknown");
        Row selected = matches[0];
        if (!Allowed(out message)) return message;
        Skills native = Player.m_localPlayer.GetSkills();
        // Custom-only rows appear in the list but are rejected here unless the native list defines
        // the type.
        if (native == null || !native.m_skills.Any(def => def != null && def.m_skill == selected.Type)) return HexText.Text("skills_unknown");
        Skills.Skill skill = native.GetSkill(selected.Type);
        if (skill == null || skill.m_info == null) return HexText.Text("skills_unavailable");
        // SkillMath.SetLevel supplies the level and the matching accumulator, written together.
        SkillProgress progress = SkillMath.SetLevel(level);
        skill.m_level = progress.Level;
        skill.m_accumulator = progress.Accumulator;
        return HexText.Format("skills_set", selected.Name, progress.Level.ToString("0.###", CultureInfo.InvariantCulture));
    }
}
