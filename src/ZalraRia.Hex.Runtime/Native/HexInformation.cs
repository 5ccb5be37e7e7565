/*
 * Shows the world's seed name as text, but only once the plug-in is ready and active, map tools
 * are on, HexMovement.Owned accepts the local player and a world is loaded. SeedPage only asks
 * whether Reveal is allowed, while Seed also spends a use through TryUse under the tag that
 * Initialize registered.
 */
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Hex.Runtime.Native;

/// <summary>The world seed, a map tool like the others (Reveal).</summary>
internal static class HexInformation
{
    internal static void Initialize() =>
        CyribexMischief.Cheats.Tag(Plugin.Guid, "Information.Seed", MischiefCategory.Reveal);

    private static bool Available =>
        Plugin.Ready && Plugin.Active && Plugin.Settings?.Enabled.Value == true && Plugin.Settings.MapTools.Value &&
        HexMovement.Owned(Player.m_localPlayer) && ZNet.World != null;

    /// <summary>Whether the seed may be shown now.</summary>
    internal static bool SeedPage =>
        Available && CyribexMischief.Decide(Plugin.Guid, MischiefCategory.Reveal).Allowed;

    internal static string Seed()
    {
        if (!Available) return HexText.Text("seed_unavailable");
        if (!CyribexMischief.TryUse(Plugin.Guid, "Information.Seed", MischiefCategory.Reveal, HexText.Text("seed_label")))
            return HexText.Text("actions_denied");
        return HexText.Format("seed_value", ZNet.World.m_seedName);
    }
}
