/*
 * Runs one action chosen by its key and shows the returned text as a centered HUD message. Nothing
 * runs unless the plugin is ready, active and enabled in settings, and the local player passes the
 * ownership check.
 */
using System.Linq;

namespace ZalraRia.Hex.Runtime;

internal static class HexActionShortcuts
{
    internal static void Run(string key)
    {
        if (!Plugin.Ready || !Plugin.Active || Plugin.Settings?.Enabled.Value != true ||
            !Native.HexMovement.Owned(Player.m_localPlayer)) return;
        // Fixed keys are tested first. Any key in HexActionKeys.Powers is then sent as a power,
        // heal or rested run directly, and any other key yields an empty string.
        var text = key == "reset_speeds" ? Plugin.Settings.ResetSpeeds() :
            key == "reset" ? HexWindow.ConfirmMapReset() :
            key == "seed" ? Native.HexInformation.Seed() :
            key == "poi" ? Native.HexPoi.Request() :
            key == "estimatepoi" ? Native.HexPoi.RequestEstimate() :
            key == "spawn_protection" ? Native.HexSpawnProtection.Toggle() :
            key == "reveal" ? Native.HexMap.Execute("map", "reveal") :
            HexActionKeys.Powers.Contains(key) ? Native.HexActions.Execute("power", key) :
            key is "heal" or "rested" ? Native.HexActions.Execute(key) : "";
        // Empty text, as from an unknown key, shows no message, and the HUD instance is checked
        // because it may be absent.
        if (text.Length > 0 && MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }
}
