/*
 * Drives the Hex window and its hotkeys through the host's scripted input (press, click, type,
 * hover, menu and frames). Each result is read from the rendered screen text, the settings
 * entries, or the game objects and config files they change. Rows are addressed by paths under
 * HexRows, built from a setting key or from a prefix such as action:, skill:, preset: or debug:.
 * Small helpers read a setting's boxed value, bind a key to an action or setting hotkey, and count
 * tamed boars. The catalog kind carries over between worlds, so Kind sets it explicitly.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HexHost;
using UnityEngine;
using Xunit;
using ZalraRia.Hex;
using ZalraRia.Hex.Runtime;

// The Hex window (menu key, pause-menu entry, tabs, rows, spawn catalog) and the hotkeys, run as the
// player does on the host world: key presses, clicks and typing; results read off the game and the settings.
public class WindowTests : HostTest
{
    /// <summary>
    /// The title path appears in the screen dump only while the window exists, so its presence
    /// serves as the open check.
    /// </summary>
    static bool Open() => Host.Screen().Contains("CrucibleCanvas/Hex/Title");

    /// <summary>
    /// BoxedValue is an object, so comparisons must use the exact boxed type, such as true for a
    /// bool or 150 for an int.
    /// </summary>
    static object Value(string key) => Plugin.Settings.PreferenceEntries()[key].BoxedValue;

    /// <summary>
    /// Actions such as heal have their own hotkey entry, and every other key falls back to its
    /// setting's hotkey. The shortcut is replaced with the single key.
    /// </summary>
    static void Bind(string key, KeyCode code) =>
        (Plugin.Settings.ActionHotkeys.TryGetValue(key, out var action) ? action : Plugin.Settings.Hotkey(key)).Value = new KeyboardShortcut(code);

    /// <summary>
    /// Counts by object name prefix and tame state, so wild boars and other tamed creatures are not
    /// counted.
    /// </summary>
    static int TameBoars() => Character.GetAllCharacters().Count(c => c.name.StartsWith("Boar") && c.IsTamed());

    // The window keeps its tab and catalog kind between worlds: pick the kind wanted.
    void Kind(string kind)
    {
        // Clicks only when the wanted kind is not already shown, because each click switches the
        // kind.
        if (!Host.Screen().Contains("CatalogKind \"" + kind + "\"")) Run("click CatalogKind");
    }

    [Fact]
    public void OpensByKeyOrPauseMenuShowsEachTabAndCloses()
    {
        // The cheats tab is clicked so that the god_mode and heal rows are on screen.
        Run("press F7", "click cheats");
        var screen = Host.Screen();
        // The trailing space after the tab name keeps the match to exactly that button, so a
        // longer path that starts with the same name does not count.
        foreach (var tab in HexMenu.Tabs) Assert.Contains("[Button] CrucibleCanvas/Hex/" + tab + " ", screen);
        Assert.Contains("HexRows/god_mode/Value", screen);
        Assert.Contains("HexRows/action:heal/Action", screen);
        // Each tab is paired with a row that only that tab shows, using default values such as
        // run_speed 100 and debug radius 50.
        foreach (var (tab, row) in new[] { ("movement", "run_speed/Value/Field \"100\""), ("spawn", "catalog:"),
                     ("map", "action:reveal/Action"), ("debug", "debug:radius/Radius/Field \"50\""), ("presets", "action:savepreset/Action") })
        {
            Run("click " + tab);
            Assert.Contains("HexRows/" + row, Host.Screen());
        }
        Run("click skills");
        // There is one row per skill the player has, keyed by the skill enum's integer and showing
        // the current level as text.
        foreach (var skill in Player.m_localPlayer.GetSkills().m_skills.Select(d => d.m_skill))
            Assert.Contains("HexRows/skill:" + (int)skill + "/Value/Field \"" + Player.m_localPlayer.GetSkills().GetSkill(skill).m_level + "\"", Host.Screen());
        Run("click Close");
        Assert.False(Open());

        // Opening the window from the pause menu must also hide the pause menu.
        Run("menu", "click hex");
        Assert.True(Open());
        Assert.False(Menu.IsVisible());
        Run("press F7");
        Assert.False(Open());
    }

    [Fact]
    public void DoesNotOpenWithoutThePlayerOrWhileSteppingAside()
    {
        Run("press F7");
        Assert.True(Open());
        // With no local player, the key and the pause menu must not open anything. The frame runs
        // first so the plug-in sees the player missing before the key press.
        Player.m_localPlayer = null;
        Run("frames 1", "press F7", "menu");
        Assert.False(Open());
        Assert.DoesNotContain("CyribexMenu/hex", Host.Screen());

        // The first host goes away before a second one is built on the same config folder, this
        // time with the admin tool's id registered so that Hex steps aside.
        Host.Dispose();
        Chainloader.PluginInfos["com.icecub.valheimadmintool"] = new PluginInfo();
        using var inactive = new Host(Folder);
        inactive.Execute("press F7");
        inactive.Execute("menu");
        Assert.False(Open());
        Assert.DoesNotContain("CyribexMenu/hex", Host.Screen());
    }

    [Fact]
    public void RowsChangeSettingsRunActionsAndObeyMasterAndPanic()
    {
        var player = Player.m_localPlayer;
        // Precondition: the world starts the player below full health; otherwise the heal check
        // would prove nothing.
        Assert.True(player.GetHealth() < player.GetMaxHealth());
        Run("press F7", "click cheats", "click god_mode/Value", "click action:heal/Action");
        Assert.Equal(true, Value("god_mode"));
        Assert.Equal(player.GetMaxHealth(), player.GetHealth());

        Run("click movement", "type run_speed/Value/Field 150");
        Assert.Equal(150, Value("run_speed"));
        // The change reaches the plug-in's .cfg file, not only the in-memory setting.
        Assert.Contains("run_speed = 150", File.ReadAllText(Path.Combine(Folder, Plugin.Guid + ".cfg")));
        Run("click run_speed/Reset");
        Assert.Equal(100, Value("run_speed"));

        // Run speed is left at 250 before the master switch goes off, so that Panic has a
        // non-default value to reset.
        Run("type run_speed/Value/Field 250", "click Master");
        Assert.False(Plugin.Settings.Enabled.Value);
        // With the master switch off, row edits are refused and the values stay as they were:
        // moon_gravity false and jump_power 100.
        Assert.EndsWith("is disabled.\n", Run("click moon_gravity/Value"));
        Assert.EndsWith("is disabled.\n", Run("type jump_power/Value/Field 200"));
        Assert.Equal(false, Value("moon_gravity"));
        Assert.Equal(100, Value("jump_power"));

        // The master switch goes back on before Panic. Panic resets every runtime key to its
        // default, so run_speed drops from 250 to 100 and the row text follows.
        Run("click Master", "click Panic");
        Assert.True(Plugin.Settings.Enabled.Value);
        foreach (var key in HexCatalog.RuntimeKeys)
            Assert.Equal(Plugin.Settings.PreferenceEntries()[key].DefaultValue, Value(key));
        Assert.Contains("HexRows/run_speed/Value/Field \"100\"", Host.Screen());
    }

    [Fact]
    public void SpawnCatalogFiltersAndItsEditorSpawns()
    {
        Run("press F7", "click spawn");
        Kind("Items");
        // The search "wo" matches anywhere in the display name, so Wood and Bronze sword pass and
        // Stone does not.
        Run("type CatalogSearch wo");
        var screen = Host.Screen();
        Assert.Contains("\"Wood\"", screen);
        Assert.Contains("\"Bronze sword\"", screen);
        Assert.DoesNotContain("\"Stone\"", screen);

        // Typing with no text clears the search before the kind changes.
        Run("type CatalogSearch");
        Kind("Creatures");
        // The Meadows category leaves Boar and Neck as the first two tiles and excludes Greydwarf.
        Run("click CatalogCategory", "click Meadows (Meadows)");
        screen = Run("hover Tile0", "screen");
        Assert.Contains("Tile0 \"Boar\"", screen);
        Assert.Contains("Tile1 \"Neck\"", screen);
        Assert.DoesNotContain("Greydwarf", screen);
        // The tile's tooltip shows the catalog name and details as literal text.
        Assert.Contains("Tile0/Tooltip/Topic: Boar\n", screen);
        Assert.Contains("Tile0/Tooltip/Text: Boar | Meadows |", screen);
        // With rich text off, any markup in a name shows as literal characters.
        Assert.False(Object.FindObjectsOfType<TMPro.TMP_Text>().Single(t => t.name == "Topic").richText);

        var tame = TameBoars();
        // Selects the boar, sets the amount to 2, flips the mode (which then tames, as the count
        // shows), spawns, and waits two frames for the creatures to appear.
        Run("click Tile0", "type Amount/Field 2", "click Mode", "click Spawn", "frames 2");
        Assert.Equal(tame + 2, TameBoars());

        // Turning the catalog's spawning switch off makes a tile click refuse.
        Run("click CatalogEnabled");
        Assert.False(Plugin.Settings.Spawning.Value);
        Assert.EndsWith("is disabled.\n", Run("click Tile0"));
    }

    [Fact]
    public void SkillRowsSetLevelsAndPresetRowsLoadAndDelete()
    {
        var swords = Player.m_localPlayer.GetSkills().GetSkill(Skills.SkillType.Swords);
        // Both presets are saved while god_mode is still off. The skill:1 row drives the Swords
        // skill, as the level check shows.
        Run("hex preset save plain", "hex preset save spare", "press F7", "click cheats", "click god_mode/Value", "click skills",
            "type skill:1/Value/Field 50");
        Assert.Equal(50f, swords.m_level);
        // With the skill editor off, later level edits are refused and the level stays at 50.
        Run("click skill_editor/Value");
        Assert.EndsWith("is disabled.\n", Run("type skill:1/Value/Field 60"));
        Assert.Equal(50f, swords.m_level);

        // Loading plain brings god_mode back to off, as it was saved.
        Run("click presets", "click preset:plain/Load");
        Assert.Equal(false, Value("god_mode"));
        // Deleting a preset needs confirmation. After it, the preset is gone from both
        // presets.json in the config folder and the row list.
        Run("click preset:spare/Delete", "click Confirm");
        Assert.DoesNotContain("spare", File.ReadAllText(Path.Combine(Folder, "Cyribex", "hex", "presets.json")));
        Assert.DoesNotContain("preset:spare", Host.Screen());
        Assert.Contains("preset:plain/Load \"plain *\"", Host.Screen());
    }

    [Fact]
    public void HotkeysFlipSettingsRunActionsAndOpenTheWindow()
    {
        // Debug tools are switched on for the protection hotkey. run_speed starts at 150 so its
        // hotkey has a non-default value to swap with.
        Plugin.Settings.DebugTools.Value = true;
        Plugin.Settings.PreferenceEntries()["run_speed"].BoxedValue = 150;
        Bind("god_mode", KeyCode.G);
        Bind("run_speed", KeyCode.R);
        Bind("heal", KeyCode.H);
        Bind("seed", KeyCode.K);
        Bind("spawn_protection", KeyCode.P);

        // Hotkeys report on the HUD, and god_mode flips on one press and back on the next.
        Assert.Contains("God mode: On", Run("press G"));
        Assert.Equal(true, Value("god_mode"));
        Run("press G");
        Assert.Equal(false, Value("god_mode"));
        // The run_speed hotkey swaps between its default and the last other value: 150 goes to
        // 100, then back to 150.
        Run("press R");
        Assert.Equal(100, Value("run_speed"));
        Run("press R");
        Assert.Equal(150, Value("run_speed"));

        var player = Player.m_localPlayer;
        Run("press H");
        Assert.Equal(player.GetMaxHealth(), player.GetHealth());
        Assert.Contains("[HUD Center] World seed: " + ZNet.World.m_seedName, Run("press K"));
        // The overlay is built over several frames, so 40 frames pass before it is looked for. A
        // second press removes it.
        Run("press P", "frames 40");
        Assert.NotNull(GameObject.Find("Cyribex.Hex.SpawnProtection"));
        Run("press P");
        Assert.Null(GameObject.Find("Cyribex.Hex.SpawnProtection"));

        // F7 toggles the window both ways.
        Run("press F7");
        Assert.True(Open());
        Run("press F7");
        Assert.False(Open());
    }

    [Fact]
    public void HotkeysDoNothingWhileHexIsOffOrWithoutAValueToGoBackTo()
    {
        Bind("god_mode", KeyCode.G);
        Bind("run_speed", KeyCode.R);
        Bind("heal", KeyCode.H);
        var player = Player.m_localPlayer;
        var health = player.GetHealth();

        // run_speed is at its default with no other value to return to, so the hotkey does nothing
        // and prints no HUD line.
        Assert.DoesNotContain("[HUD", Run("press R"));
        Assert.Equal(100, Value("run_speed"));

        // With quick actions off, the heal hotkey neither heals nor reports.
        Plugin.Settings.QuickActions.Value = false;
        Assert.DoesNotContain("Done.", Run("press H"));
        Assert.Equal(health, player.GetHealth());

        // With the master switch off, neither setting hotkeys nor action hotkeys respond.
        Plugin.Settings.Enabled.Value = false;
        Assert.DoesNotContain("[HUD", Run("press G", "press H"));
        Assert.Equal(false, Value("god_mode"));
        Assert.Equal(health, player.GetHealth());
    }
}
