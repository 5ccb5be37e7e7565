// Stand-in for Crucible (the maker's framework): the UI plug-in "com.cyribex.crucible.ui". Its kit lives
// in UI/; Active says whether the kit may show anything (Crucible ready, not headless).
using BepInEx;

namespace ZalraRia.Cyribex.Crucible.UI;

[BepInPlugin("com.cyribex.crucible.ui", "Crucible UI", "0.3.25")]
[BepInDependency(Plugin.Id, "0.3.38")]
public sealed class CrucibleUiPlugin : BaseUnityPlugin
{
    private static bool loaded;

    public static bool Active => loaded && Plugin.IsReady && CyribexHeadless.AllowsUi;

    private void Awake()
    {
        loaded = true;
        if (!Plugin.IsReady) Logger.LogWarning("Crucible UI waits for Crucible.");
    }

    private void OnDestroy() => loaded = false;
}
