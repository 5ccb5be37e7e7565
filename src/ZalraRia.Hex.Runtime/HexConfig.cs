/*
 * Binds Hex's settings on a BepInEx ConfigFile, choosing each preference's type, default and range
 * from its key. Reads go through Effective, which only returns the stored value while the plug-in
 * is ready, active and enabled. Writes go through SetPreference and ApplyPreferences; both pass
 * through CyribexConfig, which can refuse them. Resets write defaults directly with a single save.
 * Tick polls the toggle and action hotkeys and routes toggles back through SetPreference, so they
 * can be refused in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Hex.Ghost;

namespace ZalraRia.Hex.Runtime;

/// <summary>
/// Hex's settings on the plug-in's ConfigFile: feature switches, one preference per runtime key,
/// toggle hotkeys and action hotkeys.
/// </summary>
public sealed class HexConfig
{
    /// <summary>
    /// The master switch; Effective and Tick do nothing with preferences while it is off.
    /// </summary>
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<bool> QuickActions { get; }
    public ConfigEntry<bool> Spawning { get; }
    public ConfigEntry<bool> MapTools { get; }
    public ConfigEntry<bool> DebugTools { get; }
    public ConfigEntry<bool> SkillEditor { get; }
    public ConfigEntry<bool> RestorePresetOnJoin { get; }
    /// <summary>
    /// Limited to 1 through HexSpawnData.MaxAmount.
    /// </summary>
    public ConfigEntry<int> ConfirmSpawnAbove { get; }
    public ConfigEntry<GhostVanillaPolicy> GhostWithVanilla { get; }
    public ConfigEntry<KeyboardShortcut> MenuKey { get; }
    /// <summary>
    /// One shortcut per HexActionKeys key, all empty by default.
    /// </summary>
    public IReadOnlyDictionary<string, ConfigEntry<KeyboardShortcut>> ActionHotkeys { get; }

    private readonly ConfigFile file;
    /// <summary>
    /// preferences holds only the runtime keys. rows adds the five feature switches for the window.
    /// hotkeys is keyed by the preference each shortcut toggles.
    /// </summary>
    private readonly Dictionary<string, ConfigEntryBase> preferences = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ConfigEntryBase> rows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ConfigEntry<KeyboardShortcut>> hotkeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-key state that Tick passes to Next to choose the value a toggle hotkey sets.
    /// </summary>
    private readonly HexHotkeyValues remembered = new();

    public HexConfig(ConfigFile config)
    {
        file = config;
        // Section and key are what the file stores, so renaming either starts the setting over at
        // its default.
        Enabled = config.Bind("General", "Enabled", true, "Master switch for every Hex feature.");
        QuickActions = config.Bind("General", "QuickActions", true, "Allow heal, rested and boss powers.");
        Spawning = config.Bind("General", "Spawning", true, "Allow spawning items and creatures.");
        MapTools = config.Bind("General", "MapTools", true, "Allow map reveal, reset, points of interest and the seed.");
        DebugTools = config.Bind("General", "DebugTools", false, "Allow the debug actions.");
        SkillEditor = config.Bind("General", "SkillEditor", true, "Allow setting skill levels.");
        RestorePresetOnJoin = config.Bind("General", "RestorePresetOnJoin", false, "Apply the selected preset once per character on joining.");
        ConfirmSpawnAbove = config.Bind("General", "ConfirmSpawnAbove", 50, new ConfigDescription(
            "Spawn amounts above this need confirming.", new AcceptableValueRange<int>(1, HexSpawnData.MaxAmount)));
        GhostWithVanilla = config.Bind("General", "GhostWithVanilla", GhostVanillaRule.Default,
            "Whether ghost mode is allowed while vanilla players are connected.");
        MenuKey = config.Bind("General", "MenuKey", new KeyboardShortcut(KeyCode.F7), "Opens and closes the Hex window.");
        // Speeds default to 100% within 10–300, jump within 25–500 and size within 25–300. Carry
        // weight is 0–99999 with 0 meaning the game's own, and time is -1–1439 (24 × 60 − 1) with
        // -1 meaning off. Every other key is a bool, off by default.
        foreach (string key in HexCatalog.RuntimeKeys)
            preferences[key] = key switch
            {
                "walk_speed" or "run_speed" or "swim_speed" or "fly_speed" or "mounted_speed" => Percent(key, 10, 300),
                "jump_power" => Percent(key, 25, 500),
                "player_size" => Percent(key, 25, 300),
                "custom_carry_weight" => config.Bind("Preferences", key, 0, new ConfigDescription(
                    "Carry weight; 0 keeps the game's.", new AcceptableValueRange<int>(0, 99999))),
                "local_time_minute" => config.Bind("Preferences", key, -1, new ConfigDescription(
                    "Local time as minute of the day; -1 is off.", new AcceptableValueRange<int>(-1, 1439))),
                _ => config.Bind("Preferences", key, false, Describe(key) + ".")
            };
        // Copied before the switches are added, so rows covers every preference plus five
        // switches.
        foreach (KeyValuePair<string, ConfigEntryBase> pair in preferences) rows[pair.Key] = pair.Value;
        rows["quick_actions"] = QuickActions;
        rows["skill_editor"] = SkillEditor;
        rows["map_tools"] = MapTools;
        rows["debug_tools"] = DebugTools;
        rows["spawning"] = Spawning;
        // Every toggle key and every int preference gets one shortcut, with duplicates dropped.
        // Tick indexes preferences with these keys, so each toggle key must also be a runtime key.
        foreach (string key in HexSourceImport.ToggleKeys.Values.Concat(preferences.Where(pair => pair.Value.SettingType == typeof(int)).Select(pair => pair.Key)).Distinct())
            hotkeys[key] = config.Bind("Hotkeys", key, KeyboardShortcut.Empty, "Toggles " + Describe(key).ToLowerInvariant() + ".");
        ActionHotkeys = HexActionKeys.Keys.ToDictionary(key => key,
            key => config.Bind("Actions", key, KeyboardShortcut.Empty, "Runs " + key + "."), StringComparer.Ordinal);

        // Every percent preference defaults to 100.
        ConfigEntryBase Percent(string key, int min, int max) => config.Bind("Preferences", key, 100,
            new ConfigDescription(Describe(key) + " in percent.", new AcceptableValueRange<int>(min, max)));
    }

    /// <summary>
    /// "walk_speed" becomes "Walk speed"; the key must not be empty.
    /// </summary>
    private static string Describe(string key) => char.ToUpperInvariant(key[0]) + key.Substring(1).Replace('_', ' ');

    /// <summary>
    /// Throws KeyNotFoundException for a key that has no toggle hotkey.
    /// </summary>
    public ConfigEntry<KeyboardShortcut> Hotkey(string key) => hotkeys[key];

    /// <summary>The preferences and the switches the window lists as rows.</summary>
    public IReadOnlyDictionary<string, ConfigEntryBase> PreferenceEntries() => rows;

    /// <summary>The preference while Hex is ready, active and enabled; otherwise the fallback.</summary>
    public T Effective<T>(string key, T fallback) =>
        Plugin.Ready && Plugin.Active && Enabled.Value &&
        preferences.TryGetValue(key, out ConfigEntryBase entry) && entry is ConfigEntry<T> typed ? typed.Value : fallback;

    /// <summary>
    /// Requires the exact setting type, so a boxed long never fits an int entry, and null never
    /// fits. Without acceptable values any value of that type fits.
    /// </summary>
    private static bool Fits(ConfigEntryBase entry, object? value) =>
        value != null && value.GetType() == entry.SettingType &&
        (entry.Description.AcceptableValues == null || entry.Description.AcceptableValues.IsValid(value));

    /// <summary>
    /// Only preferences; the feature switches are not accepted here.
    /// </summary>
    public bool ValidPreference(string key, object? value) =>
        preferences.TryGetValue(key, out ConfigEntryBase entry) && Fits(entry, value);

    /// <summary>Writes a preference or listed switch through Crucible; false when refused.</summary>
    public bool SetPreference(string key, object? value)
    {
        // Accepts any key in rows, so the window can also flip the feature switches.
        if (!rows.TryGetValue(key, out ConfigEntryBase entry) || !Fits(entry, value)) return false;
        try
        {
            // Every entry in rows is a bool or an int, so these two branches cover them all; a
            // refusal or an exception returns false.
            if (entry is ConfigEntry<bool> flag)
                return CyribexConfig.Amend(flag, Plugin.Guid, ConfigScope.InstanceUser, (bool)value!, key).Applied;
            if (entry is ConfigEntry<int> number)
                return CyribexConfig.Amend(number, Plugin.Guid, ConfigScope.InstanceUser, (int)value!, key).Applied;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Copies the current values as boxed bools and ints keyed by preference.
    /// </summary>
    public Dictionary<string, object> Snapshot() =>
        preferences.Where(pair => pair.Value.BoxedValue is bool or int)
            .ToDictionary(pair => pair.Key, pair => pair.Value.BoxedValue, StringComparer.Ordinal);

    /// <summary>Applies a preset in one batch and one save; throws when a value is invalid or refused.</summary>
    public void ApplyPreferences(IReadOnlyDictionary<string, object?> values)
    {
        // Everything is checked before anything is written, so one bad or unknown key rejects the
        // whole preset and the indexer below cannot throw.
        if (values.Any(pair => pair.Value is not (bool or int) || !ValidPreference(pair.Key, pair.Value)))
            throw new FormatException("Invalid preset preference.");
        ConfigEntryBase[] entries = values.Keys.Select(key => preferences[key]).ToArray();
        // The values are written inside the batch callback; a refused batch throws rather than
        // returning false.
        if (!CyribexConfig.AmendBatch(Plugin.Guid, entries,
                () => { foreach (KeyValuePair<string, object?> pair in values) preferences[pair.Key].BoxedValue = pair.Value!; },
                null).Applied)
            throw new InvalidOperationException("Hex preset refused.");
    }

    public string ResetSpeeds()
    {
        // Every key in HexMenu.Speeds must be a preference.
        Restore(HexMenu.Speeds.Select(key => preferences[key]));
        return HexText.Text("speeds_reset_done");
    }

    /// <summary>Every cheat back to its default. Turning cheats off needs no permission.</summary>
    public void PanicReset() => Restore(preferences.Values);

    /// <summary>
    /// Writes defaults directly, without CyribexConfig. Saving on each set is suspended so the file
    /// is written once. The finally block restores the flag even when a write throws, but Save then
    /// does not run.
    /// </summary>
    private void Restore(IEnumerable<ConfigEntryBase> entries)
    {
        bool save = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        try { foreach (ConfigEntryBase entry in entries) entry.BoxedValue = entry.DefaultValue; }
        finally { file.SaveOnConfigSet = save; }
        file.Save();
    }

    /// <summary>
    /// Toggle hotkeys flip a bool or switch an int between its default and its last other value;
    /// action hotkeys run their action.
    /// </summary>
    public void Tick()
    {
        // While not ready, not active or disabled, no hotkey does anything, including the action
        // hotkeys.
        if (!Plugin.Ready || !Plugin.Active || !Enabled.Value) return;
        foreach (KeyValuePair<string, ConfigEntry<KeyboardShortcut>> pair in hotkeys)
        {
            if (!CyribexInput.Pressed(pair.Value, InputContext.Gameplay)) continue;
            ConfigEntryBase entry = preferences[pair.Key];
            // When Next reports no value, the press is ignored.
            if (!remembered.Next(pair.Key, entry.BoxedValue, entry.DefaultValue, out object next)) continue;
            // The message names the setting and shows on/off for a bool or the number for an int;
            // a refused write shows the denial.
            Show(SetPreference(pair.Key, next)
                ? HexText.Format("hotkey_set", HexText.Text("label_" + pair.Key),
                    next is bool on ? HexText.Text(on ? "ui_on" : "ui_off") : next)
                : HexText.Text("actions_denied"));
        }
        // Action hotkeys are checked after the toggles on every Tick.
        foreach (KeyValuePair<string, ConfigEntry<KeyboardShortcut>> pair in ActionHotkeys)
            if (CyribexInput.Pressed(pair.Value, InputContext.Gameplay)) HexActionShortcuts.Run(pair.Key);
    }

    private static void Show(string text)
    {
        // Without a HUD the message is dropped.
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }
}
