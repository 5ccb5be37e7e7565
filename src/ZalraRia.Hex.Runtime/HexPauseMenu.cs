/*
 * Keeps a pause-menu entry registered through CyribexMenu only while the plugin is ready and
 * active and UI is allowed, and disposes it otherwise; choosing the entry opens HexWindow.
 */
using System;
using ZalraRia.Cyribex.Crucible;
namespace ZalraRia.Hex.Runtime;
internal static class HexPauseMenu
{
    internal const string Id = "hex";
    private static IDisposable? registration;
    internal static void Tick()
    {
        if (!Plugin.Ready || !Plugin.Active || !CyribexHeadless.AllowsUi)
        {
            Reset();
            return;
        }
        // Registers only once; the visibility predicate is evaluated separately from this tick.
        if (registration == null) registration = CyribexMenu.Register(Id, "Hex", Open, () => Plugin.Ready && Plugin.Active && Player.m_localPlayer != null, 100);
    }
    private static void Open()
    {
        if (!Plugin.Ready || !Plugin.Active || Player.m_localPlayer == null) return;
        // Closes a visible game menu before HexWindow opens.
        if (Menu.IsVisible()) Menu.instance?.OnClose();
        HexWindow.Open();
    }
    internal static void Reset() { registration?.Dispose(); registration = null; }
}
