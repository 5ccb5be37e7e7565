/*
 * Checks the plug-in's life cycle on a fresh host. After the host is built, Hex is ready but not
 * active. The first console command makes it active, patches stamina use and writes its config
 * file. Disposing the host removes every patch and the console command. In the second test, the
 * admin tool's plug-in id is registered before the first frame, so Hex stays ready but never
 * becomes active.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using HexHost;
using Xunit;
using ZalraRia.Hex.Runtime;

// The plug-in starts as the host example loads it: Crucible's plug-ins, then Hex's Awake and, at the first
// frame, Start on the host world; each test has its own host and config folder.
public class StartTests : IDisposable
{
    /// <summary>
    /// A GUID makes the folder unique to each test instance, so tests never share a config file and
    /// Dispose deletes only this one.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "hex-start-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// True if any patched method anywhere lists the plug-in's id as an owner, so after shutdown it
    /// proves that all patches are gone, not just the stamina one.
    /// </summary>
    static bool Patched() => Harmony.GetAllPatchedMethods().Any(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid));

    /// <summary>
    /// When the method was never patched, ?. and == true give false instead of a null reference.
    /// </summary>
    static bool StaminaPatched() =>
        Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.UseStamina)))?.Owners.Contains(Plugin.Guid) == true;

    [Fact]
    public void StartsOnTheHostWorldAndShutsDownOnDestroy()
    {
        using (var host = new Host(folder))
        {
            // Awake has run, but Start waits for the first frame, so Hex is ready and not yet
            // active.
            Assert.True(Plugin.Ready);
            Assert.False(Plugin.Active);
            Assert.Contains("hex heal", host.Execute("hex help"));
            Assert.True(Plugin.Ready);
            Assert.True(Plugin.Active);
            Assert.True(StaminaPatched());
            Assert.True(File.Exists(Path.Combine(folder, Plugin.Guid + ".cfg")));
        }
        // Leaving the using block disposes the host, which brings both flags down and unregisters
        // the console command.
        Assert.False(Plugin.Ready);
        Assert.False(Plugin.Active);
        Assert.False(Patched());
        Assert.False(Terminal.commands.ContainsKey("hex"));
    }

    [Fact]
    public void StepsAsideWhileTheAdminToolIsLoaded()
    {
        using var host = new Host(folder);
        // The id is registered after the host is built but before any frame runs, so Start sees it
        // when it first runs.
        Chainloader.PluginInfos["com.icecub.valheimadmintool"] = new PluginInfo();
        Assert.Contains("steps aside", host.Execute("frames 1"));
        Assert.True(Plugin.Ready);
        Assert.False(Plugin.Active);
        Assert.False(Patched());
        Assert.False(Terminal.commands.ContainsKey("hex"));
    }
}
