/*
 * Drives the plug-in inside the HostTest host through console commands passed to Run, then checks
 * the large-map overlay, config entries and files in the test folder. Marks come from placed
 * locations, or from an estimate that simulates generation over several frames. Presets live in
 * presets.json and each save keeps the earlier file as a .bak. Imports read other tools' config
 * files and first show a preview; only apply writes, and only after backing up the target,
 * refusing if the source or target changed since the preview. Plugin.Settings is static, so values
 * set by one step are what the next command sees.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Hex.Runtime;
using Plugin = ZalraRia.Hex.Runtime.Plugin;

// Points of interest on the large map, presets on presets.json and the imports of other tools' config files,
// each run as the player runs it on the host world.
public class DataTests : HostTest
{
    /// <summary>
    /// presets.json sits under Cyribex/hex in the test folder.
    /// </summary>
    string Presets => Path.Combine(Folder, "Cyribex", "hex", "presets.json");
    /// <summary>
    /// The plug-in's own config file, named after its Guid, whose backup and contents the import
    /// tests compare.
    /// </summary>
    string HexCfg => Path.Combine(Folder, Plugin.Guid + ".cfg");
    void Write(string name, string text) => File.WriteAllText(Path.Combine(Folder, name), text);
    /// <summary>
    /// Looks up a preference entry by its preset key, such as run_speed, so a test can set or read
    /// it directly.
    /// </summary>
    static ConfigEntryBase Pref(string key) => Plugin.Settings.PreferenceEntries()[key];
    /// <summary>
    /// Re-reads and parses the file on every call, so each assert sees what is on disk at that
    /// moment.
    /// </summary>
    static JsonNode Json(string path) => JsonNode.Parse(File.ReadAllText(path));

    // The large map open, zoomed so every host location lies on it with names shown.
    static Minimap LargeMap()
    {
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        Minimap.instance.m_largeZoom = 0.4f;
        return Minimap.instance;
    }

    /// <summary>
    /// Unity's Find gives null when there is no overlay, which the asserts use to check that no
    /// marks exist.
    /// </summary>
    static Transform Overlay() => Minimap.instance.m_pinRootLarge.Find("HexPoiOverlay");
    /// <summary>
    /// Passing true also collects inactive labels, so marks whose text is hidden are read too.
    /// </summary>
    static string[] Labels() => Overlay().GetComponentsInChildren<TMP_Text>(true).Select(text => text.text).ToArray();

    [Fact]
    public void PoiActualMarksBossesAndTradersOnTheLargeMapAndClearRemovesThem()
    {
        Run("");
        var map = LargeMap();
        // One mark per placed location instance is expected, and the reply quotes the same count.
        var held = ZoneSystem.instance.m_locationInstances.Count;
        Assert.Contains("Marked " + held + " locations.", Run("hex poi actual"));
        Assert.Equal(held, Overlay().childCount);
        // Vendor_BlackForest is placed, Hildir_camp is not; names without a shipped word stay as prefab names.
        Assert.Equal(new[] { "Eikthyr\nBoss", "Hildir_camp\nPossible trader", "The Elder\nBoss", "Vendor_BlackForest\nTrader" },
            Labels().OrderBy(label => label).ToArray());
        Assert.Contains("Marks cleared.", Run("hex poi clear"));
        Assert.Null(Overlay());
        // The overlay stays gone after two more frames, so nothing rebuilds it per frame.
        Run("frames 2");
        Assert.Null(Overlay());
    }

    [Fact]
    public void PoiEstimateSimulatesGenerationWithProgressThenMarks()
    {
        Run("");
        LargeMap();
        var zones = ZoneSystem.instance;
        // Unknown location kinds count in the progress but are never marked.
        for (int i = 0; i < 50; i++) zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "Runestone_" + i });
        // Progress counts every location kind, including the 50 added ones, while the expected
        // marks are the summed quantities of the known kinds.
        var total = zones.m_locations.Count;
        var known = zones.m_locations.Where(location => !location.m_prefabName.StartsWith("Runestone")).Sum(location => location.m_quantity);
        // The estimate only starts here, at 0 and with no overlay yet, since its work is spread
        // over frames.
        Assert.Contains("Estimating locations: 0 of " + total + ".", Run("hex poi estimate"));
        Assert.Null(Overlay());
        // Four frames per location kind are run, enough for the estimate to report 50 done and
        // then finish.
        var shown = Run("frames " + total * 4);
        Assert.Contains("[HUD Center] Estimating locations: 50 of " + total + ".", shown);
        Assert.Contains("[HUD Center] Estimated " + known + " locations.", shown);
        Assert.Equal(known, Overlay().childCount);
        // Some marks carry an empty label, so only non-empty labels are checked for the Estimated
        // suffix.
        var shownLabels = Labels().Where(label => label.Length > 0).ToArray();
        Assert.NotEmpty(shownLabels);
        Assert.All(shownLabels, label => Assert.EndsWith("\nEstimated", label));
        // The placed instances stay at four, so the estimate adds no locations to the world.
        Assert.Equal(4, zones.m_locationInstances.Count);
    }

    [Fact]
    public void PoiRefusesWithoutMapToolsOrPermissionAndRevokingClearsTheMarks()
    {
        Run("");
        LargeMap();
        // An unknown verb gets the usage line.
        Assert.Contains("Usage: hex poi actual|estimate|clear", Run("hex poi reveal"));
        // With map tools off, both ways of marking are refused and no overlay is made.
        Plugin.Settings.MapTools.Value = false;
        Assert.Contains("Map tools are off or not available.", Run("hex poi actual"));
        Assert.Contains("Map tools are off or not available.", Run("hex poi estimate"));
        Assert.Null(Overlay());
        Plugin.Settings.MapTools.Value = true;
        Run("hex poi actual");
        Assert.NotNull(Overlay());
        // Denying Reveal removes marks already shown after one frame, and later requests are
        // refused without making an overlay.
        Run("hex policy Reveal Denied", "frames 1");
        Assert.Null(Overlay());
        Assert.Contains("Not allowed.", Run("hex poi actual"));
        Assert.Null(Overlay());
    }

    [Fact]
    public void PresetsSaveListLoadDeleteAndReloadOnTheFile()
    {
        Run("");
        var run = (ConfigEntry<int>)Pref("run_speed");
        var god = (ConfigEntry<bool>)Pref("god_mode");
        run.Value = 150;
        god.Value = true;
        Assert.Contains("Preset saved.", Run("hex preset save Sprint"));
        var first = File.ReadAllText(Presets);
        // Saving also makes the new preset the selected one.
        Assert.Equal("Sprint", (string)Json(Presets)["selected"]);
        Assert.Equal(150, (int)Json(Presets)["presets"]["Sprint"]["run_speed"]);
        Assert.True((bool)Json(Presets)["presets"]["Sprint"]["god_mode"]);
        run.Value = 90;
        god.Value = false;
        Assert.Contains("Preset saved.", Run("hex preset save Calm"));
        // The second save keeps the file as it was before in presets.json.bak.
        Assert.Equal(first, File.ReadAllText(Presets + ".bak"));
        // The list is sorted by name and * marks the selected preset, here Calm because it was
        // saved last.
        Assert.Contains("Calm *\nSprint ", Run("hex preset list"));
        Assert.Contains("Preset loaded.", Run("hex preset load Sprint"));
        Assert.Equal(150, run.Value);
        Assert.True(god.Value);
        Assert.Contains("Preset deleted.", Run("hex preset delete Calm"));
        Assert.Null(Json(Presets)["presets"]["Calm"]);
        // An outside edit to the file takes effect only through reload.
        File.WriteAllText(Presets, "{\"version\":1,\"selected\":\"\",\"presets\":{\"Outside\":{\"walk_speed\":200}}}");
        Assert.Contains("Presets reloaded.", Run("hex preset reload"));
        Assert.Contains("Outside ", Run("hex preset list"));
        // Loading "outside" finds "Outside", so names match whatever their case.
        Assert.Contains("Preset loaded.", Run("hex preset load outside"));
        Assert.Equal(200, ((ConfigEntry<int>)Pref("walk_speed")).Value);
    }

    [Fact]
    public void PresetsRefuseBadNamesMissingPresetsAndAnInvalidFileUntilFixed()
    {
        Run("hex preset save Keep");
        Assert.Contains("Usage: hex preset", Run("hex preset"));
        Assert.Contains("Usage: hex preset", Run("hex preset rename Keep"));
        // A name of 65 letters is refused with the naming rule.
        Assert.Contains("Names use letters", Run("hex preset save " + new string('a', 65)));
        Assert.Contains("No such preset.", Run("hex preset load Gone"));
        Assert.Contains("No such preset.", Run("hex preset delete Gone"));
        // A run_speed of 5000 makes the whole file invalid, so reload, list and save all refuse.
        // The save does not overwrite the file, as the unchanged text below shows.
        var bad = "{\"version\":1,\"selected\":\"Keep\",\"presets\":{\"Keep\":{\"run_speed\":5000}}}";
        File.WriteAllText(Presets, bad);
        Assert.Contains("The presets file is not valid.", Run("hex preset reload"));
        Assert.Contains("The presets file is not valid.", Run("hex preset list"));
        Assert.Contains("The presets file is not valid.", Run("hex preset save Other"));
        Assert.Equal(bad, File.ReadAllText(Presets));
        // Once the value is valid, reload accepts the file and Keep is selected again.
        File.WriteAllText(Presets, bad.Replace("5000", "120"));
        Assert.Contains("Presets reloaded.", Run("hex preset reload"));
        Assert.Contains("Keep *", Run("hex preset list"));
    }

    [Fact]
    public void SelectedPresetIsAppliedOncePerCharacterOnJoining()
    {
        // The files are in place before the game loads the plug-ins: a fresh host on the same folder.
        Host.Dispose();
        // Restoring on join is turned on in the config before the fresh host reads it.
        Write(Plugin.Guid + ".cfg", "[General]\nRestorePresetOnJoin = true\n");
        Directory.CreateDirectory(Path.GetDirectoryName(Presets));
        File.WriteAllText(Presets, "{\"version\":1,\"selected\":\"Join\",\"presets\":{\"Join\":{\"run_speed\":180,\"fly\":true}}}");
        using var host = new HexHost.Host(Folder);
        host.Execute("frames 1");
        var run = (ConfigEntry<int>)Pref("run_speed");
        Assert.Equal(180, run.Value);
        Assert.True(((ConfigEntry<bool>)Pref("fly")).Value);
        // A manual change survives later frames, so the preset is applied once, not every frame.
        run.Value = 120;
        host.Execute("frames 3");
        Assert.Equal(120, run.Value);
        // A different player id counts as another character, so the selected preset is applied
        // again.
        Player.m_localPlayer.SetPlayerID(90210, "Bjorn");
        host.Execute("frames 1");
        Assert.Equal(180, run.Value);
    }

    [Fact]
    public void ImportsTheAdminToolsKeysAndCheatsPresetWithBackups()
    {
        Write("com.icecub.valheimadmintool.cfg", "[General]\nToggle menu = F8\n\n[Hotkeys]\nGodMode = G + LeftControl\nQuickHeal = H\nNoBuildCost = B\nFlyMode = \n");
        Write("com.icecub.valheimadmintool.cheats.cfg", "[Cheats]\nGodMode = true\nrun_speed = 150\n");
        Run("hex preset save Mine");
        // Kept so the backup written at apply can be compared with the config as it was before.
        var config = File.ReadAllText(HexCfg);
        // The preview writes nothing: it shows the mapping, a key that belongs to another tool,
        // and an empty key that is skipped, while the menu key stays F7.
        var preview = Run("import vat");
        Assert.Contains("source.Hotkeys.GodMode → Hotkeys.god_mode = G + LeftControl", preview);
        Assert.Contains("Hotkeys.NoBuildCost belongs to Timber.", preview);
        Assert.Contains("Hotkeys.FlyMode has no key; skipped.", preview);
        Assert.Equal(new KeyboardShortcut(KeyCode.F7), Plugin.Settings.MenuKey.Value);
        // Three values are applied: the menu key, god_mode and heal. The key left empty in the
        // source is skipped, so fly stays empty.
        Assert.Contains("Imported 3 values.", Run("import vat apply"));
        Assert.Equal(new KeyboardShortcut(KeyCode.F8), Plugin.Settings.MenuKey.Value);
        Assert.Equal(new KeyboardShortcut(KeyCode.G, KeyCode.LeftControl), Plugin.Settings.Hotkey("god_mode").Value);
        Assert.Equal(new KeyboardShortcut(KeyCode.H), Plugin.Settings.ActionHotkeys["heal"].Value);
        Assert.Equal(KeyboardShortcut.Empty, Plugin.Settings.Hotkey("fly").Value);
        Assert.Equal(config, File.ReadAllText(HexCfg + ".bak"));
        Assert.Contains("MenuKey = F8", File.ReadAllText(HexCfg));
        Assert.Contains("god_mode = G + LeftControl", File.ReadAllText(HexCfg));

        // The cheats file becomes its own preset with 2 values. The existing preset Mine is kept,
        // and a single presets.json.import-*.bak holds the file as it was before.
        var presets = File.ReadAllText(Presets);
        Assert.Contains("Imported as preset \"Imported VAT\".", Run("import vat-preset"));
        Assert.Contains("Imported 2 values.", Run("import vat-preset apply"));
        var imported = Json(Presets)["presets"]["Imported VAT"];
        Assert.True((bool)imported["god_mode"]);
        Assert.Equal(150, (int)imported["run_speed"]);
        Assert.NotNull(Json(Presets)["presets"]["Mine"]);
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Presets), "presets.json.import-*.bak"));
        Assert.Equal(presets, File.ReadAllText(backup));
    }

    [Fact]
    public void ImportsAchievementSyncIntoPreferencesAndCruciblesGuard()
    {
        Write("liveriadevs.valheim.achievementsync.cfg", "[General]\nEnableAchievements = true\nClearItemCheatFlags = true\nSyncPastStats = true\nResyncKey = F10\n");
        // Preview only; apply takes 2 values into preferences, and clear_container_marks stays
        // false because the source has no value for it.
        Assert.Contains("source.General.EnableAchievements → Preferences.achievements_despite_cheats = True", Run("import as"));
        Assert.Contains("Imported 2 values.", Run("import as apply"));
        Assert.Equal(true, Pref("achievements_despite_cheats").BoxedValue);
        Assert.Equal(true, Pref("clear_inventory_marks").BoxedValue);
        Assert.Equal(false, Pref("clear_container_marks").BoxedValue);

        // The guard import writes into the crucible plug-in's own config, SyncPastStats and
        // ResyncKey, and backs up that file first.
        var crucible = Chainloader.PluginInfos["com.cyribex.crucible"].Instance.Config;
        var before = File.ReadAllText(crucible.ConfigFilePath);
        Assert.Contains("Achievements.ResyncKey = F10", Run("import as-guard"));
        Assert.Contains("Imported 2 values.", Run("import as-guard apply"));
        Assert.True(crucible.TryGetEntry("Achievements", "SyncPastStats", out ConfigEntry<bool> sync) && sync.Value);
        Assert.True(crucible.TryGetEntry("Achievements", "ResyncKey", out ConfigEntry<KeyboardShortcut> key) && key.Value == new KeyboardShortcut(KeyCode.F10));
        Assert.Equal(before, File.ReadAllText(crucible.ConfigFilePath + ".bak"));
    }

    [Fact]
    public void ImportsRefuseWithoutBackupOrAfterSourceOrTargetChanged()
    {
        // Without the source file, the import list offers nothing for it and asking for it by name
        // is refused.
        Assert.DoesNotContain("hex.vat", Run("import"));
        Assert.Contains("No import \"vat\" is offered.", Run("import vat"));
        Write("com.icecub.valheimadmintool.cfg", "[General]\nToggle menu = F8\n");
        Run("import vat");
        // Apply called with false is refused for want of a backup, and no .bak is made.
        Assert.Equal("Import refused: Import needs a backup.", CyribexConversion.Screen.Apply("vat", false));
        Assert.False(File.Exists(HexCfg + ".bak"));
        // The source changed after the preview, so apply is refused.
        Write("com.icecub.valheimadmintool.cfg", "[General]\nToggle menu = F9\n");
        Assert.Contains("Import refused: The source or target changed since the preview.", Run("import vat apply"));
        Run("import vat");
        // A target change after the preview is refused as well, and the value set by hand stays.
        Plugin.Settings.MenuKey.Value = new KeyboardShortcut(KeyCode.F6);
        Assert.Contains("Import refused: The source or target changed since the preview.", Run("import vat apply"));
        Assert.Equal(new KeyboardShortcut(KeyCode.F6), Plugin.Settings.MenuKey.Value);
        Assert.False(File.Exists(HexCfg + ".bak"));

        // A chord Hex already uses is a clash: noted in the preview, refused at apply.
        Plugin.Settings.Hotkey("fly").Value = new KeyboardShortcut(KeyCode.G, KeyCode.LeftControl);
        Write("com.icecub.valheimadmintool.cfg", "[Hotkeys]\nGodMode = G + LeftControl\n");
        Assert.Contains("Key clash: Hotkeys.god_mode / Hotkeys.fly", Run("import vat"));
        Assert.Contains("Refused: a key would clash.", Run("import vat apply"));
        Assert.False(File.Exists(HexCfg + ".bak"));

        // The first apply creates the Imported VAT preset; a second apply refuses rather than
        // overwrite it.
        Write("com.icecub.valheimadmintool.cheats.cfg", "[Cheats]\nGodMode = true\n");
        Assert.Contains("Imported 1 values.", Run("import vat-preset apply"));
        Assert.Contains("Import refused: Rename or remove the existing Imported VAT preset", Run("import vat-preset apply"));
    }
}
