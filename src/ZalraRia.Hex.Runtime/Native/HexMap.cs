/*
 * Handles the map command: "reveal" explores the whole minimap, and "reset" clears the exploration
 * only when given as the three words ending in "confirm". Both go through the availability and
 * Reveal checks in PrepareReset first, then through TryUse under the tags registered in
 * Initialize, before Minimap is touched.
 */
using System;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Hex.Runtime.Native;

/// <summary>"hex map reveal" explores the whole map; "hex map reset confirm" clears the exploration.</summary>
internal static class HexMap
{
    internal static void Initialize()
    {
        CyribexMischief.Cheats.Tag(Plugin.Guid, "Map.Reveal", MischiefCategory.Reveal);
        CyribexMischief.Cheats.Tag(Plugin.Guid, "Map.Reset", MischiefCategory.Reveal);
    }

    private static bool Available =>
        Plugin.Ready && Plugin.Active && Plugin.Settings?.Enabled.Value == true && Plugin.Settings.MapTools.Value &&
        HexMovement.Owned(Player.m_localPlayer) && Minimap.instance != null;

    /// <summary>Whether the map tools may be used now (a reset offered); denied holds the text to show when not.</summary>
    internal static bool PrepareReset(out string denied)
    {
        denied = !Available ? HexText.Text("map_unavailable")
            : !CyribexMischief.Decide(Plugin.Guid, MischiefCategory.Reveal).Allowed ? HexText.Text("actions_denied") : "";
        // The call counts as allowed exactly when denied was left empty.
        return denied.Length == 0;
    }

    /// <summary>args[0] is "map".</summary>
    internal static string Execute(params string[] args)
    {
        // "map reveal extra" has three arguments, so it is neither reveal nor reset and gets the
        // help text.
        bool reveal = args.Length == 2 && args[1].Equals("reveal", StringComparison.OrdinalIgnoreCase);
        bool reset = args.Length is 2 or 3 && args[1].Equals("reset", StringComparison.OrdinalIgnoreCase);
        if (!reveal && !reset) return HexText.Text("map_help");
        if (!PrepareReset(out string denied)) return denied;
        // Example: "map reset" passes the checks but only returns the confirmation prompt, "map
        // reset confirm" goes on to clear the map, and "map reset now" shows the help.
        if (reset && args.Length == 2) return HexText.Text("map_reset_confirm");
        if (reset && !args[2].Equals("confirm", StringComparison.OrdinalIgnoreCase)) return HexText.Text("map_help");
        if (!CyribexMischief.TryUse(Plugin.Guid, reveal ? "Map.Reveal" : "Map.Reset", MischiefCategory.Reveal,
                HexText.Text(reveal ? "map_reveal" : "map_reset")))
            return HexText.Text("actions_denied");
        if (reveal) Minimap.instance.ExploreAll();
        else Minimap.instance.Reset();
        return HexText.Text(reveal ? "map_revealed" : "map_reset_done");
    }
}
