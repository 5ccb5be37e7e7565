/*
 * Checks and submits client-side changes to the Mischief section of the com.cyribex.crucible
 * plugin's configuration. Available requires plugin readiness, session authority, an owned living
 * local player and a permitted client edit decision. SetAccess and SetPlayers validate their
 * input, then Amend looks up the entry through Entry, submits it through CyribexConfig, and turns
 * the outcome into localized text.
 */
using BepInEx;
using ZalraRia.Hex.Runtime.Native;
using ZalraRia.Cyribex.Crucible;
using System.Collections.Generic;
namespace ZalraRia.Hex.Runtime;
internal static class HexPolicy
{
    internal static bool Available
    {
        get
        {
            if (!Plugin.Ready || !Plugin.Active || !ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady
                || !HexMovement.Owned(Player.m_localPlayer) || Player.m_localPlayer.IsDead()) return false;
            return CyribexConfig.EditDecision(ConfigScope.Client).Allowed;
        }
    }
    private static BepInEx.Configuration.ConfigEntry<T>? Entry<T>(string key)
    {
        // Returns null when Available is false or the Crucible plugin or its instance isn't
        // loaded; Amend reports null as unavailable.
        if (!Available || !BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.cyribex.crucible", out PluginInfo? info) || info.Instance == null) return null;
        return info.Instance.Config.TryGetEntry("Mischief", key, out BepInEx.Configuration.ConfigEntry<T>? value) ? value : null;
    }
    internal static string SetAccess(MischiefCategory category, MischiefAccess value)
    {
        // Rejects enum values outside the defined members, such as cast integers, before a setting
        // key is built.
        if (!System.Enum.IsDefined(typeof(MischiefCategory), category) || !System.Enum.IsDefined(typeof(MischiefAccess), value))
            return HexText.Text("ui_policy_failed");
        return Amend(MischiefPolicy.SettingKey(category), value);
    }
    internal static string ValidatePlayers(string value)
    {
        // Length is capped before parsing; an empty return means valid, and any rejected name
        // makes the whole list invalid.
        if (value.Length > 50176) return HexText.Text("ui_policy_invalid");
        MischiefPlayers.Parse(value, out IReadOnlyList<string> rejected);
        return rejected.Count == 0 ? "" : HexText.Text("ui_policy_invalid");
    }
    internal static string SetPlayers(string value)
    {
        if (ValidatePlayers(value).Length != 0) return HexText.Text("ui_policy_invalid");
        // Stores the normalized Format output of the parsed list, not the raw text.
        MischiefPlayers players = MischiefPlayers.Parse(value, out _);
        return Amend("ListedPlayers", players.Format());
    }
    private static string Amend<T>(string key, T value)
    {
        BepInEx.Configuration.ConfigEntry<T>? entry = Entry<T>(key);
        if (entry == null) return HexText.Text("ui_policy_unavailable");
        try
        {
            ConfigAmendResult result = CyribexConfig.Amend(entry, "com.cyribex.crucible", ConfigScope.Client, value, key);
            return result.Applied ? HexText.Text("ui_policy_submitted") : CyribexBlockedOptions.Reason(result.Decision.Reason);
        }
        catch { return HexText.Text("ui_policy_failed"); }
    }
}
