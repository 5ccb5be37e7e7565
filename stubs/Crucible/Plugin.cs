// Stand-in for Crucible (the maker's framework): the plug-in "com.cyribex.crucible". It owns the services,
// the session view and the config sections other products edit ("Mischief", "Achievements"), offers what
// it knows of the game's peers, and drives pending operations and the pause-menu entries each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using ZalraRia.Cyribex.Contracts;

namespace ZalraRia.Cyribex.Crucible;

[BepInPlugin(Id, "Crucible", "0.3.38")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "com.cyribex.crucible";

    private static readonly Dictionary<MischiefCategory, ConfigEntry<MischiefAccess>> access = new();
    private static ConfigEntry<string> listed;

    public static bool IsReady { get; private set; }
    public static CrucibleServices Services { get; } = new();
    public static SessionSnapshot Session => SessionReader.Read();
    public static CrucibleRequestClient RequestClient { get; } = new();
    public static CruciblePeerCommandClient PeerCommandClient { get; } = new();

    internal static ManualLogSource Log { get; private set; }

    /// <summary>A missing entry (Crucible not loaded) denies.</summary>
    internal static MischiefAccess Access(MischiefCategory category) =>
        access.TryGetValue(category, out var entry) ? entry.Value : MischiefAccess.Denied;

    internal static MischiefPlayers Players => MischiefPlayers.Parse(listed?.Value ?? "", out _);

    private void Awake()
    {
        Log = Logger;
        foreach (MischiefCategory category in Enum.GetValues(typeof(MischiefCategory)))
            access[category] = Config.Bind("Mischief", MischiefPolicy.SettingKey(category), MischiefAccess.Allowed,
                "Who may use " + category + " cheats: Allowed, AdminsOnly, ListedPlayers (and admins) or Denied.");
        listed = Config.Bind("Mischief", "ListedPlayers", "", "Players allowed where access is ListedPlayers: host names or player names, comma-separated.");
        Config.Bind("Achievements", "SyncPastStats", false, "Count statistics gathered before achievements were enabled.");
        Config.Bind("Achievements", "ResyncKey", new KeyboardShortcut(KeyCode.None), "Key that synchronises achievements again.");
        IsReady = true;
        var crucible = Services.Register(new ProductMetadata(Id, "Crucible", new Version(0, 3, 38), null, null, MultiplayerPolicy.ClientSide, "Cyribex"));
        crucible.AddCapability<Func<long, int>>("cyribex.peers.kind", PeerKindContract.ContractVersion, PeerKind);
        crucible.AddCapability<Func<int>>("cyribex.peers.vanillacount", VanillaPeersContract.ContractVersion,
            () => ZNet.instance == null ? 0 : ZNet.instance.GetPeers().Count(peer => Kind(peer) == 1));
    }

    private static int PeerKind(long uid) =>
        Kind(ZNet.instance == null ? null : ZNet.instance.GetPeers().FirstOrDefault(peer => peer != null && peer.m_uid == uid));

    // 0 unknown, 1 vanilla, 2 modded: no remote handshake is heard here, so only this process has announced
    // Crucible, and any other ready peer is vanilla.
    private static int Kind(ZNetPeer peer) => peer == null || !peer.IsReady() ? 0 : SessionReader.IsLocalPeer(peer.m_uid) ? 2 : 1;

    private void Update()
    {
        if (!IsReady) return;
        Router.Pump();
        CyribexMenu.Tick();
    }

    private void OnDestroy()
    {
        IsReady = false;
        Router.Shutdown();
        CyribexMenu.Reset();
        Services.Clear();
        access.Clear();
        listed = null;
        Log = null;
    }
}
