/*
 * Maps entries from three external config files onto this program's keys. Target turns a
 * "Section.Key" name from a given source ("vat", "as" or "as-guard") into a prefixed destination,
 * or null. Referral names the other module that handles entries this one leaves alone. PresetKey
 * resolves preset entries by their last segment, trying ToggleKeys first and then
 * HexCatalog.RuntimeKeys. Every lookup is ordinal and case-sensitive.
 */
using System.Collections.Generic;
using System;

namespace ZalraRia.Hex
{
    public static class HexSourceImport
    {
        public const string VatFile = "com.icecub.valheimadmintool.cfg";
        public const string VatPresetFile = "com.icecub.valheimadmintool.cheats.cfg";
        public const string AsFile = "liveriadevs.valheim.achievementsync.cfg";

        /// <summary>
        /// Every value is a key in HexCatalog.RuntimeKeys.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ToggleKeys { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["GodMode"] = "god_mode", ["DebugMode"] = "debug_mode", ["UnlimitedStamina"] = "unlimited_stamina",
            ["UnlimitedEitr"] = "unlimited_eitr",
            ["FlyMode"] = "fly", ["InfiniteJumps"] = "infinite_jumps",
            ["NoClipMode"] = "noclip", ["FreeCamMode"] = "freecam", ["GhostMode"] = "ghost_mode",
            ["NoCarryLimit"] = "no_carry_limit",
            ["DisableFoodDegradation"] = "disable_food_degradation",
            ["DisableDurabilityLoss"] = "disable_durability_loss", ["DisableItemLoss"] = "keep_items",
            ["DisableFoodLoss"] = "keep_food", ["DisableStatusLoss"] = "keep_status_effects",
            ["DisableSkillLoss"] = "keep_skills",
            ["MoonGravity"] = "moon_gravity", ["SuperKnockback"] = "super_knockback",
            ["BouncyMode"] = "bouncy",
            ["PartyHits"] = "party_hits"
        };
        /// <summary>
        /// Names of the other modules that Referral returns for these hotkey entries.
        /// </summary>
        public static IReadOnlyDictionary<string,string> Owners { get; } = new Dictionary<string,string>(StringComparer.Ordinal)
        {
            ["NoBuildCost"]="Timber",["BuildEverywhere"]="Timber",["NoStructuralDamage"]="Timber",
            ["MapTeleport"]="Wayfarer",["UnrestrictedPortals"]="Threshold",["ForgeAlwaysSucceed"]="Inscribe",
            ["InstantCrafting"]="Kindle",["WindInBack"]="Keel",["ShipSpeed"]="Keel",["WardOverride"]="Thing",
            ["RemoveDrops"]="Thing"
        };
        /// <summary>
        /// Values are entries of HexActionKeys.Keys. No source name maps to estimatepoi,
        /// reset_speeds, spawn_protection or GP_DeepNorth.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ActionKeys { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["QuickHeal"] = "heal", ["Rested"] = "rested", ["ExploreMap"] = "reveal",
            ["RevealPoi"] = "poi", ["ShowWorldSeed"] = "seed", ["ResetMap"] = "reset",
            ["BossPowerEikthyr"] = "GP_Eikthyr", ["BossPowerElder"] = "GP_TheElder",
            ["BossPowerBonemass"] = "GP_Bonemass", ["BossPowerModer"] = "GP_Moder",
            ["BossPowerYagluth"] = "GP_Yagluth", ["BossPowerQueen"] = "GP_Queen",
            ["BossPowerFader"] = "GP_Ashlands"
        };
        /// <summary>
        /// Every value is a key in HexMenu.AlmanacOnly.
        /// </summary>
        public static IReadOnlyDictionary<string,string> AchievementKeys { get; } = new Dictionary<string,string>(StringComparer.Ordinal)
        {
            ["EnableAchievements"]="achievements_despite_cheats",["ClearItemCheatFlags"]="clear_inventory_marks",
            ["ClearContainerCheatFlags"]="clear_container_marks",["ClearWorldDropCheatFlags"]="clear_drop_marks"
        };
        /// <summary>
        /// For "vat" and "as", sectionKey must not be null, because StartsWith is called on it.
        /// Substring(8) strips the prefix, since "Hotkeys." and "General." are both eight
        /// characters long.
        /// </summary>
        public static string Target(string source, string sectionKey)
        {
            if (source == "vat")
            {
                if (sectionKey == "General.Toggle menu") return "menu";
                if (sectionKey.StartsWith("Hotkeys.", StringComparison.Ordinal))
                {
                    // Toggles are tried before actions, so "Hotkeys.GodMode" gives
                    // "hotkey:god_mode".
                    if (ToggleKeys.TryGetValue(sectionKey.Substring(8), out string key)) return "hotkey:" + key;
                    if (ActionKeys.TryGetValue(sectionKey.Substring(8), out string action)) return "action:" + action;
                }
            }
            if (source == "as" && sectionKey.StartsWith("General.", StringComparison.Ordinal) &&
                AchievementKeys.TryGetValue(sectionKey.Substring(8), out string preference)) return "preference:" + preference;
            // "General.ResyncKey" from "as-guard" gives "Achievements.ResyncKey".
            if (source == "as-guard" && (sectionKey == "General.SyncPastStats" || sectionKey == "General.ResyncKey"))
                return "Achievements." + sectionKey.Substring(8);
            return null;
        }
        public static string Referral(string sectionKey)
        {
            // Every key in this section is referred, whatever its name.
            if (sectionKey.StartsWith("Automatic resets.", StringComparison.Ordinal)) return "Delve";
            return sectionKey.StartsWith("Hotkeys.", StringComparison.Ordinal) &&
                Owners.TryGetValue(sectionKey.Substring(8), out string value) ? value : null;
        }
        /// <summary>
        /// Uses the text after the last dot, or the whole string if there is no dot: "X.GodMode"
        /// gives god_mode through ToggleKeys, and "X.walk_speed" gives walk_speed through the
        /// runtime list.
        /// </summary>
        public static string PresetKey(string sectionKey)
        {
            int dot = sectionKey.LastIndexOf('.');
            string name = dot >= 0 ? sectionKey.Substring(dot + 1) : sectionKey;
            if (ToggleKeys.TryGetValue(name, out string key)) return key;
            foreach (string runtime in HexCatalog.RuntimeKeys) if (runtime == name) return runtime;
            return null;
        }
    }
}
