/*
 * Runs the Hex console commands on the host world through the test harness's Run and checks each
 * reply against the shipped English text, read from the embedded en.json. Tests change behaviour
 * through the Hex.Settings switches and the Mischief entries of the Crucible plugin's config. They
 * then check both the reply and what the game state shows: health, status effects, explored map
 * cells, skill levels and the config file on disk. Many tests call Run with an empty command
 * before reading a baseline value. Each refusal step changes one switch or category, so every
 * refusal text can be traced to a single cause.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HexHost;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Hex;
using ZalraRia.Hex.Ghost;
using Hex = ZalraRia.Hex.Runtime.Plugin;
using HexText = ZalraRia.Hex.Runtime.HexText;

// The console commands of the quick actions, seed, map, skills and policy, and the texts they show, run
// as the player types them on the host world.
public class CommandTests : HostTest
{
    /// <summary>
    /// Read again on every use, so it always names the current local player instead of keeping a
    /// copy.
    /// </summary>
    static Player Me => Player.m_localPlayer;

    // The shipped English text of key, read from the embedded en.json.
    static string En(string key)
    {
        // The null-forgiving operators only silence warnings. If the key is missing, GetProperty
        // throws KeyNotFoundException, so a text missing from en.json fails the test instead of
        // comparing against null.
        using var stream = typeof(Hex).Assembly.GetManifestResourceStream("Hex.localization.en.json")!;
        return JsonDocument.Parse(stream).RootElement.GetProperty(key).GetString()!;
    }

    /// <summary>
    /// Looks up the plugin by its GUID in the Chainloader table, which throws KeyNotFoundException
    /// if that plugin isn't loaded.
    /// </summary>
    static ConfigFile Crucible => Chainloader.PluginInfos["com.cyribex.crucible"].Instance.Config;

    /// <summary>
    /// Throws InvalidOperationException carrying the key when the Mischief section has no entry of
    /// that name and type, so a mistyped key fails loudly.
    /// </summary>
    static ConfigEntry<T> Mischief<T>(string key) =>
        Crucible.TryGetEntry("Mischief", key, out ConfigEntry<T> entry) ? entry : throw new InvalidOperationException(key);

    /// <summary>
    /// The config key is the enum member's name, so MischiefCategory.Resource writes the entry
    /// "Resource".
    /// </summary>
    static void Deny(MischiefCategory category) => Mischief<MischiefAccess>(category.ToString()).Value = MischiefAccess.Denied;

    /// <summary>
    /// Counts only the cells set to true, so a fully revealed map equals m_explored.Length.
    /// </summary>
    static int Explored() => Minimap.instance.m_explored.Count(cell => cell);

    [Fact]
    public void HexAndHexHelpShowTheHelp()
    {
        var help = En("actions_help");
        Assert.Contains(help, Run("hex"));
        Assert.Contains(help, Run("hex help"));
    }

    [Fact]
    public void QuickActionsHealRestAndGrantAPower()
    {
        // Precondition: the player starts hurt, otherwise a full-health result would prove nothing
        // about the heal.
        Assert.True(Me.GetHealth() < Me.GetMaxHealth());
        Assert.Contains(En("actions_done"), Run("hex heal"));
        Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());

        Assert.Contains(En("actions_done"), Run("hex rested"));
        var rested = Me.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
        // A time-to-live of 3600 with an elapsed time under one second shows Rested was applied
        // just now by this command.
        Assert.Equal(3600f, rested.m_ttl);
        Assert.True(rested.m_time < 1f);

        // The power is typed in lower case but found under the hash of "GP_Eikthyr", so power
        // names match without regard to case.
        Assert.Contains(En("actions_done"), Run("hex power gp_eikthyr"));
        Assert.True(Me.GetSEMan().HaveStatusEffect("GP_Eikthyr".GetStableHashCode()));
    }

    [Fact]
    public void QuickActionsRefuse()
    {
        Run("");
        var health = Me.GetHealth();
        // Each switch is restored before the next one is turned off, so each unavailable reply
        // comes from a single switch.
        Hex.Settings.Enabled.Value = false;
        Assert.Contains(En("actions_unavailable"), Run("hex heal"));
        Hex.Settings.Enabled.Value = true;
        Hex.Settings.QuickActions.Value = false;
        Assert.Contains(En("actions_unavailable"), Run("hex rested"));
        Hex.Settings.QuickActions.Value = true;
        Assert.False(Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));

        // Denied is a separate reply from unavailable and is given with both switches on.
        Deny(MischiefCategory.BossPower);
        Assert.Contains(En("actions_denied"), Run("hex power GP_Eikthyr"));
        Assert.False(Me.GetSEMan().HaveStatusEffect("GP_Eikthyr".GetStableHashCode()));
        Deny(MischiefCategory.Resource);
        Assert.Contains(En("actions_denied"), Run("hex heal"));
        Assert.Equal(health, Me.GetHealth());
        Mischief<MischiefAccess>("Resource").Value = MischiefAccess.Allowed;
        Mischief<MischiefAccess>("BossPower").Value = MischiefAccess.Allowed;

        // An unknown power gets its own text, while a missing argument, an extra word or an
        // unknown verb all fall back to the general help.
        Assert.Contains(En("actions_power_unknown"), Run("hex power GP_Nobody"));
        Assert.Contains(En("actions_help"), Run("hex power"));
        Assert.Contains(En("actions_help"), Run("hex heal now"));
        Assert.Contains(En("actions_help"), Run("hex dance"));
        Assert.Equal(health, Me.GetHealth());
        // None of the refused or malformed commands left any status effect on the player.
        Assert.Empty(Me.GetSEMan().GetStatusEffects());
    }

    [Fact]
    public void SeedShowsTheWorldSeed()
    {
        // seed_value is a format string that receives the seed as its only argument.
        Assert.Contains(string.Format(En("seed_value"), HostWorld.Seed), Run("hex seed"));
    }

    [Fact]
    public void SeedRefuses()
    {
        Run("");
        Hex.Settings.MapTools.Value = false;
        var off = Run("hex seed");
        Assert.Contains(En("seed_unavailable"), off);
        Hex.Settings.MapTools.Value = true;
        Deny(MischiefCategory.Reveal);
        var denied = Run("hex seed");
        Assert.Contains(En("actions_denied"), denied);
        // Neither refusal may leak the seed itself.
        Assert.DoesNotContain(HostWorld.Seed, off + denied);
        Assert.Contains(En("actions_help"), Run("hex seed now"));
    }

    [Fact]
    public void MapRevealsAndResetsAfterConfirming()
    {
        Run("");
        // Precondition: part of the map is still unexplored, so the reveal can be seen.
        var all = Minimap.instance.m_explored.Length;
        Assert.True(Explored() < all);
        Assert.Contains(En("map_revealed"), Run("hex map reveal"));
        Assert.Equal(all, Explored());
        // Without "confirm" the reset only asks; the map stays fully revealed.
        Assert.Contains(En("map_reset_confirm"), Run("hex map reset"));
        Assert.Equal(all, Explored());
        Assert.Contains(En("map_reset_done"), Run("hex map reset confirm"));
        // The frame after the reset explores the player's surroundings again, nothing more.
        Assert.InRange(Explored(), 1, all / 100);
    }

    [Fact]
    public void MapRefuses()
    {
        Run("");
        var before = Explored();
        Hex.Settings.MapTools.Value = false;
        Assert.Contains(En("map_unavailable"), Run("hex map reveal"));
        Hex.Settings.MapTools.Value = true;
        Deny(MischiefCategory.Reveal);
        Assert.Contains(En("actions_denied"), Run("hex map reveal"));
        // Neither refusal changed the explored cells.
        Assert.Equal(before, Explored());
        Mischief<MischiefAccess>("Reveal").Value = MischiefAccess.Allowed;
        Run("hex map reveal");
        Assert.Contains(En("map_help"), Run("hex map reset now"));
        Assert.Contains(En("map_help"), Run("hex map"));
        // The map is still full after the malformed commands, so "reset now" did not reset
        // anything.
        Assert.Equal(Minimap.instance.m_explored.Length, Explored());
    }

    [Fact]
    public void SkillsListAndSetLevels()
    {
        var list = Run("hex skills");
        // One row is expected for each skill the player holds, formatted with the numeric id, the
        // type twice and the level.
        foreach (var skill in Me.GetSkills().m_skills.Select(definition => Me.GetSkills().GetSkill(definition.m_skill)))
        {
            var type = skill.m_info.m_skill;
            Assert.Contains(string.Format(En("skills_row"), (int)type, type, type, skill.m_level), list);
        }

        // Lower-case "swords" is accepted and echoed as "Swords". The level 50.5 is split into a
        // whole level and a fraction.
        Assert.Contains(string.Format(En("skills_set"), "Swords", 50), Run("hex skill swords 50.5"));
        var swords = Me.GetSkills().GetSkill(Skills.SkillType.Swords);
        // The .5 goes into the accumulator checked below: 51^1.5 ≈ 364.21, so (182.11 + 0.5) × 0.5
        // ≈ 91.30, compared to three decimal places.
        Assert.Equal(50f, swords.m_level);
        // Half the experience from level 50 to 51: 51^1.5 / 2 + 1/2, halved.
        Assert.Equal((float)((Math.Pow(51, 1.5) * 0.5 + 0.5) * 0.5), swords.m_accumulator, 3);
    }

    [Fact]
    public void SkillsRefuse()
    {
        Run("");
        // Captured once: its level must still be the starting 18 after every refusal below.
        var swords = Me.GetSkills().GetSkill(Skills.SkillType.Swords);
        // Level 101 is out of range. Sneak is unknown because the player doesn't hold it, as the
        // final assert shows.
        Assert.Contains(En("skills_level_invalid"), Run("hex skill Swords 101"));
        Assert.Contains(En("skills_unknown"), Run("hex skill Sneak 10"));
        // Another mod's skill is listed but not set here.
        using (CyribexSkills.Registry.Register(new CyribexSkillDefinition("test.sailing", "Sailing")))
        {
            // The registration is disposed when the using block ends, so the extra skill exists
            // only inside it.
            Assert.Contains("Sailing (test.sailing", Run("hex skills"));
            Assert.Contains(En("skills_unknown"), Run("hex skill test.sailing 10"));
        }
        // A non-numeric level or an extra word after "skills" gives the skills help.
        Assert.Contains(En("skills_help"), Run("hex skill Swords ten"));
        Assert.Contains(En("skills_help"), Run("hex skills all"));
        Hex.Settings.SkillEditor.Value = false;
        Assert.Contains(En("skills_unavailable"), Run("hex skill Swords 40"));
        // With the editor off, even the listing is refused.
        Assert.Contains(En("skills_unavailable"), Run("hex skills"));
        Hex.Settings.SkillEditor.Value = true;
        Deny(MischiefCategory.SkillsAndInventory);
        Assert.Contains(En("actions_denied"), Run("hex skill Swords 40"));
        Assert.Equal(18f, swords.m_level);
        Assert.Null(Me.GetSkills().GetSkill(Skills.SkillType.Sneak));
    }

    [Fact]
    public void PolicySetsCrucibleConfigAndDecides()
    {
        // Category and value are accepted in lower case, and the change is written to the config
        // file at once.
        Assert.Contains(En("ui_policy_submitted"), Run("hex policy resource denied"));
        Assert.Equal(MischiefAccess.Denied, Mischief<MischiefAccess>("Resource").Value);
        Assert.Contains("Resource = Denied", File.ReadAllText(Crucible.ConfigFilePath));
        var health = Me.GetHealth();
        Assert.Contains(En("actions_denied"), Run("hex heal"));
        Assert.Equal(health, Me.GetHealth());

        // Names are split on ';' and ',' and trimmed. A repeat differing only in case is dropped,
        // and the first spelling is kept: "Bob; astrid ,bob" becomes "Bob, astrid".
        Assert.Contains(En("ui_policy_submitted"), Run("hex policy players Bob; astrid ,bob"));
        Assert.Equal("Bob, astrid", Mischief<string>("ListedPlayers").Value);
        Assert.Contains("ListedPlayers = Bob, astrid", File.ReadAllText(Crucible.ConfigFilePath));
    }

    [Fact]
    public void PolicyRefusesBadInput()
    {
        // An unknown category, an unknown value and a missing value all give the policy help.
        Assert.Contains(En("policy_help"), Run("hex policy Weather Denied"));
        Assert.Contains(En("policy_help"), Run("hex policy Resource Sometimes"));
        Assert.Contains(En("policy_help"), Run("hex policy Resource"));
        // A numeric value gets ui_policy_failed instead of the help text, and Resource stays
        // Allowed.
        Assert.Contains(En("ui_policy_failed"), Run("hex policy Resource 9"));
        Assert.Equal(MischiefAccess.Allowed, Mischief<MischiefAccess>("Resource").Value);
        // One name of 65 characters makes the whole list invalid: not even "Bob" is stored.
        Assert.Contains(En("ui_policy_invalid"), Run("hex policy players Bob," + new string('x', 65)));
        Assert.Equal("", Mischief<string>("ListedPlayers").Value);
    }

    [Fact]
    public void TextsFallBackToEnglishWithoutTheLanguagesFile()
    {
        Run("");
        // The language code becomes "de", yet the texts still equal the English ones.
        Localization.instance.SetLanguage("German");
        Run("");
        Assert.Equal("de", CyribexLanguages.Current);
        Assert.Contains(En("actions_help"), Run("hex help"));
        Assert.Contains(string.Format(En("seed_value"), HostWorld.Seed), Run("hex seed"));
    }

    [Fact]
    public void EveryComputedTextKeyIsShipped()
    {
        // A key counts as missing when HexText.Text hands the key itself back.
        Run("");
        // A preference row shows its label and its description (the key itself).
        var keys = HexMenu.Preferences.Values.SelectMany(row => row).SelectMany(key => new[] { "label_" + key, key })
            .Concat(HexMenu.Tabs.Select(tab => "ui_" + tab))
            .Concat(HexActionKeys.Keys.Select(HexActionKeys.Label))
            .Concat(GhostNotices.TextKeys)
            .Concat(HexMenu.TimePresets.Select(preset => "time_" + preset.Label));
        // Comparing with an empty array makes a failure list exactly the missing keys.
        Assert.Equal(Array.Empty<string>(), keys.Where(key => HexText.Text(key) == key).ToArray());
    }
}
