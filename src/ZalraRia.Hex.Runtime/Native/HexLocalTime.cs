using HarmonyLib;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Hex.Runtime.Native;

/// <summary>
/// Shows this player a local time of day (local_time_minute, local_time_freeze) without touching
/// the world's clock: the day fraction the environment presents is replaced by the local one.
/// </summary>
internal static class HexLocalTime
{
    private static readonly LocalClock clock = new();

    /// <summary>The debug view's fraction; -1 for none. It wins over the local time.</summary>
    internal static float ViewFraction = -1f;

    /// <summary>The day fraction to present for the game's own fraction.</summary>
    internal static float Presented(float fraction)
    {
        if (ViewFraction >= 0f) return ViewFraction;
        HexConfig? settings = Plugin.Settings;
        if (settings == null || !HexMovement.Owned(Player.m_localPlayer) ||
            !CyribexMischief.Decide(Plugin.Guid, MischiefCategory.Movement).Allowed)
        {
            clock.Reset();
            return fraction;
        }
        return clock.Resolve(fraction, settings.Effective("local_time_minute", -1),
            settings.Effective("local_time_freeze", false));
    }

    internal static void Reset()
    {
        clock.Reset();
        ViewFraction = -1f;
    }

    [HarmonyPatch(typeof(EnvMan), "RescaleDayFraction")]
    private static class Present
    {
        private static void Prefix(ref float fraction) => fraction = Presented(fraction);
    }
}
