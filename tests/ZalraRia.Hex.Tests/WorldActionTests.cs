/*
 * Runs the host's world operations from the console and through direct requests: debug tools (fly,
 * free building, tame, kill, drop removal and stopping the random event), item and creature
 * spawning, the spawn protection overlay and ghost mode. Before each command, the expected targets
 * are gathered from the scene by radius around the local player and then compared with the counts
 * in the reply. Commands that go to the host get a few frames to answer through Act. Direct calls
 * on Crucible's request and peer command clients check busy and disabled replies by state and
 * code. Start lets one frame run so that Hex is active, then sets the debug tools switch the test
 * needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Hex;
using ZalraRia.Hex.Ghost;
using ZalraRia.Hex.Runtime.Native;
using Crucible = ZalraRia.Cyribex.Crucible.Plugin;
using Object = UnityEngine.Object;
using Plugin = ZalraRia.Hex.Runtime.Plugin;

// Debug tools, spawning, the spawn protection overlay and the host's authority operations, run from the
// console on the host world; counts and positions are computed from the world around the player.
public class WorldActionTests : HostTest
{
    static Player Me => Player.m_localPlayer;
    static float Distance(Component part) => Vector3.Distance(part.transform.position, Me.transform.position);
    /// <summary>
    /// A point two units ahead along the player's facing and one unit up. Drops and spawned
    /// creatures are expected within 0.1 of it.
    /// </summary>
    static Vector3 Front => Me.transform.position + Me.transform.rotation * Vector3.forward * 2f + Vector3.up;
    /// <summary>
    /// Untamed characters other than the player within the radius: the set that tame and kill are
    /// expected to act on.
    /// </summary>
    static List<Character> Creatures(float radius) =>
        Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsTamed() && Distance(c) <= radius).ToList();
    /// <summary>
    /// Sums stack sizes by the shared item name, so several wood stacks count together.
    /// </summary>
    static int Wood() => Me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").Sum(i => i.m_stack);

    // The console line, then a few frames for the host to answer.
    string Act(string line) => Run(line, "frames 5");

    void Start(bool debugTools = true)
    {
        // A frame runs first so that Hex's Start has happened before the setting changes.
        Run("frames 1");
        Plugin.Settings.DebugTools.Value = debugTools;
    }

    [Fact]
    public void DebugToolsActOnTheWorldAroundThePlayer()
    {
        Start();
        var fly = Plugin.Settings.PreferenceEntries()["fly"];
        Assert.False((bool)fly.BoxedValue);
        Assert.Contains("Applied.", Run("hex debug fly"));
        Assert.True((bool)fly.BoxedValue);
        // hex debug build turns the player's no-placement-cost flag on, and a second call turns it
        // off.
        Assert.Contains("Applied.", Run("hex debug build"));
        Assert.True(Me.m_noPlacementCost);
        Run("hex debug build");
        Assert.False(Me.m_noPlacementCost);

        // Taken before the command: every untamed creature within 9 must be tamed, and none
        // skipped.
        var tame = Creatures(9f);
        Assert.NotEmpty(tame);
        Assert.Contains($"Tamed {tame.Count}, skipped 0.", Act("hex debug tame confirm 9"));
        Assert.All(tame, c => Assert.True(c.IsTamed()));

        // Kill spares the tamed and takes the creatures and spawners within the radius.
        var kill = Creatures(30f);
        var spawners = Object.FindObjectsOfType<SpawnArea>().Where(s => s.GetComponent<Destructible>() != null && Distance(s) <= 30f).ToList();
        Assert.NotEmpty(kill);
        // The reply counts creatures and spawners together: for example, 4 creatures and 1 spawner
        // with a Destructible give "Killed 5". Only spawners that carry a Destructible are
        // expected.
        Assert.Contains($"Killed {kill.Count + spawners.Count}, skipped 0.", Act("hex debug kill confirm 30"));
        // c == null uses Unity's overloaded equality, which is true once the object has been
        // destroyed.
        Assert.All(kill, c => Assert.True(c.IsDead() && c == null));
        Assert.All(spawners, s => Assert.True(s == null));
        // The creatures tamed above lie within 30 but are spared.
        Assert.All(tame, c => Assert.False(c.IsDead()));

        var drops = ItemDrop.s_instances.Where(d => Distance(d) <= 30f).ToList();
        Assert.NotEmpty(drops);
        Assert.Contains($"Removed {drops.Count} drops, skipped 0.", Act("hex debug drops confirm 30"));
        Assert.All(drops, d => Assert.True(d == null));

        // Precondition: the world has a random event running. Once it is stopped, a second stop
        // reports that none is running.
        Assert.NotNull(RandEventSystem.instance.GetCurrentRandomEvent());
        Assert.Contains("Event stopped.", Act("hex debug event confirm"));
        Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
        Assert.Contains("No event is running.", Act("hex debug event confirm"));
    }

    [Fact]
    public void DebugToolsRefuseWithoutConfirmOrSwitchOrWithABadRadiusOrWhileBusy()
    {
        // With debug tools off, both the area command and the fly toggle refuse and change
        // nothing.
        Start(debugTools: false);
        var alive = Creatures(30f);
        Assert.Contains("Debug tools are off", Act("hex debug kill confirm 30"));
        Assert.Contains("Debug tools are off", Run("hex debug fly"));
        Assert.False((bool)Plugin.Settings.PreferenceEntries()["fly"].BoxedValue);

        Plugin.Settings.DebugTools.Value = true;
        // Area and event commands refuse without the confirm word.
        Assert.Contains("Add confirm to run this.", Act("hex debug kill"));
        Assert.Contains("Add confirm to run this.", Act("hex debug event"));
        // The radius must lie between 5 and 1000, so 4 is refused, while a non-number or an
        // unknown subcommand gets the usage text.
        Assert.Contains("The radius must be 5 to 1000.", Act("hex debug kill confirm 4"));
        Assert.Contains("Usage: hex debug", Act("hex debug kill confirm far"));
        Assert.Contains("Usage: hex debug", Act("hex debug jump"));
        // A denied Combat policy refuses both kill and event stop, and the policy is restored
        // afterwards.
        Run("hex policy Combat Denied");
        Assert.Contains("Not allowed.", Act("hex debug kill confirm 30"));
        Assert.Contains("Not allowed.", Act("hex debug event confirm"));
        Run("hex policy Combat Allowed");
        // None of the refused commands harmed the creatures or stopped the event.
        Assert.All(alive, c => Assert.False(c.IsDead()));
        Assert.NotNull(RandEventSystem.instance.GetCurrentRandomEvent());

        // One request at a time: a second one is refused and leaves its targets alone.
        var drops = ItemDrop.s_instances.Count;
        // No frames run here, so the kill is still waiting for the host when the drops request
        // arrives, and that request is turned away.
        Assert.Contains("Waiting for the host...", Run("hex debug kill confirm 30"));
        Assert.Contains("A request is already running.", Run("hex debug drops confirm 30"));
        Run("frames 5");
        // The drop count after the frames matches the count taken before, so the refused request
        // removed nothing.
        Assert.Equal(drops, ItemDrop.s_instances.Count);
    }

    [Fact]
    public void SpawnsItemsIntoTheInventoryOrInFrontAndCreaturesInFront()
    {
        Start(debugTools: false);
        var wood = Wood();
        // The arguments are kind, name, level, amount and destination. An inventory spawn is
        // picked up over the following frames and leaves no wood on the ground.
        Assert.Contains("Spawning...", Run("hex spawn item Wood 1 20 inventory"));
        Assert.Contains("Created 20, picked up 20.", Run("frames 40"));
        Assert.Equal(wood + 20, Wood());
        Assert.DoesNotContain(ItemDrop.s_instances, d => d.m_itemData.m_shared.m_name == "$item_wood");

        var drops = ItemDrop.s_instances.ToList();
        // A drop spawn makes one stack of 20 at Front, and the inventory stays as it was.
        Assert.Contains("Created 20 of 20.", Run("hex spawn item Wood 1 20 drop", "frames 2"));
        var drop = Assert.Single(ItemDrop.s_instances.Except(drops));
        Assert.Equal("$item_wood", drop.m_itemData.m_shared.m_name);
        Assert.Equal(20, drop.m_itemData.m_stack);
        Assert.True(Vector3.Distance(Front, drop.transform.position) < 0.1f);
        Assert.Equal(wood + 20, Wood());

        var before = Character.GetAllCharacters().ToList();
        // Each creature appears at Front at the requested level, and tame or wild sets the tame
        // flag.
        Assert.Contains("Created 3 of 3.", Run("hex spawn creature Boar 2 3 tame", "frames 2"));
        var boars = Character.GetAllCharacters().Except(before).ToList();
        Assert.Equal(3, boars.Count);
        Assert.All(boars, boar =>
        {
            Assert.Equal("$enemy_boar", boar.m_name);
            Assert.Equal(2, boar.GetLevel());
            Assert.True(boar.IsTamed());
            Assert.True(Vector3.Distance(Front, boar.transform.position) < 0.1f);
        });
        Assert.Contains("Created 1 of 1.", Run("hex spawn creature Boar 1 1 wild", "frames 2"));
        Assert.False(Character.GetAllCharacters().Except(before).Except(boars).Single().IsTamed());
    }

    [Fact]
    public void SpawnAsksToConfirmLargeAmountsAndRefusesBadOrUnsupportedInputOffOrDenied()
    {
        Start(debugTools: false);
        // over is the threshold plus one, the smallest amount that needs confirm.
        int drops = ItemDrop.s_instances.Count, creatures = Character.GetAllCharacters().Count, over = Plugin.Settings.ConfirmSpawnAbove.Value + 1;
        Assert.Contains($"Spawning {over} needs confirmation: add confirm.", Run($"hex spawn item Wood 1 {over} drop"));
        // The usage text comes back for tame on an item, a non-numeric level, or an extra trailing
        // word.
        Assert.Contains("Usage: hex spawn", Run("hex spawn item Wood 1 20 tame"));
        Assert.Contains("Usage: hex spawn", Run("hex spawn creature Boar two 1 wild"));
        Assert.Contains("Usage: hex spawn", Run("hex spawn item Wood 1 20 drop please"));
        // Refused combinations: an item above level 1, taming Neck, or a creature name given as an
        // item.
        Assert.Contains("That cannot be spawned this way.", Run("hex spawn item Wood 2 1 drop"));
        Assert.Contains("That cannot be spawned this way.", Run("hex spawn creature Neck 1 1 tame"));
        Assert.Contains("That cannot be spawned this way.", Run("hex spawn item Boar 1 1 drop"));

        // A denied Spawning policy, a denied Item policy and the local switch being off all refuse
        // with the same message. The counts afterwards show that nothing was spawned.
        Run("hex policy Spawning Denied");
        Assert.Contains("Spawning is off or not allowed.", Run("hex spawn item Wood 1 1 drop"));
        Run("hex policy Spawning Allowed");
        Run("hex policy Item Denied");
        Assert.Contains("Spawning is off or not allowed.", Run("hex spawn item Wood 1 1 drop"));
        Run("hex policy Item Allowed");
        Plugin.Settings.Spawning.Value = false;
        Assert.Contains("Spawning is off or not allowed.", Run("hex spawn item Wood 1 1 drop"));
        Run("frames 2");
        Assert.Equal(drops, ItemDrop.s_instances.Count);
        Assert.Equal(creatures, Character.GetAllCharacters().Count);

        // While the first spawn is being picked up, a second one is refused.
        Plugin.Settings.Spawning.Value = true;
        // No frames run, so the inventory spawn's pickup is still in progress and the stone
        // request is refused. No stack of 5 stone appears near the player.
        Run("hex spawn item Wood 1 5 inventory");
        Assert.Contains("A spawn is already running.", Run("hex spawn item Stone 1 5 drop"));
        Assert.DoesNotContain(ItemDrop.s_instances, d => d.m_itemData.m_shared.m_name == "$item_stone" && d.m_itemData.m_stack == 5 && Distance(d) < 3f);
    }

    [Fact]
    public void ProtectionDrawsProtectedAndOpenGroundAroundThePlayerThenRemovesIt()
    {
        Start();
        Assert.Contains("Spawn protection overlay on.", Run("hex protection"));
        // The overlay is built a little each frame, within a time budget.
        GameObject overlay = null;
        // Polls one frame at a time, up to 2000 frames, until the overlay object appears.
        for (int frame = 0; frame < 2000 && (overlay = GameObject.Find("Cyribex.Hex.SpawnProtection")) == null; frame++) Run("frames 1");
        Assert.NotNull(overlay);
        var mesh = overlay.GetComponent<MeshFilter>().sharedMesh;
        Vector3[] points = mesh.vertices;
        int[] triangles = mesh.triangles;
        // The single player-base effect area. Its sphere collider's world centre and radius mark
        // the protected ground.
        var area = Object.FindObjectsOfType<EffectArea>().Single(a => a.m_type == EffectArea.Type.PlayerBase);
        var sphere = area.GetComponent<SphereCollider>();
        var home = sphere.transform.TransformPoint(sphere.center);
        var me = Me.transform.position;
        // Horizontal distance in the x-z plane, ignoring height.
        float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // Every triangle lies within 50 of the player; green ones inside the base, red ones outside
        // it (the circle's edge is drawn with straight cuts).
        double covered = 0, open = 0;
        for (int i = 0; i < triangles.Length; i += 3)
        {
            var (a, b, c) = (points[triangles[i]], points[triangles[i + 1]], points[triangles[i + 2]]);
            // Vertices are offset from the overlay's position, so the centroid adds that position;
            // rotation and scale are not applied.
            var centre = overlay.transform.position + (a + b + c) / 3f;
            // Half the absolute cross product in the x-z plane gives the flat area. For example,
            // a=(0,0), b=(2,0) and c=(0,2) give |2*2 - 0*0| / 2 = 2.
            double size = Math.Abs((b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z)) / 2;
            Assert.True(Flat(centre, me) <= 50.1f);
            // The colour of the triangle's first vertex decides it: green when g exceeds r.
            bool green = mesh.colors[triangles[i]].g > mesh.colors[triangles[i]].r;
            float off = Flat(centre, home) - sphere.radius;
            // A tolerance of 0.5 either side allows for centres lying just across the circle edge,
            // where it is cut straight.
            Assert.True(green ? off < 0.5f : off > -0.5f);
            if (green) covered += size; else open += size;
        }
        // The bounds assume a protected circle of radius 20 and an overlay of radius 50. For
        // example, pi*20*20 is about 1256.6, so the green area must fall between about 1219 and
        // 1269.
        Assert.InRange(covered, Math.PI * 20 * 20 * 0.97, Math.PI * 20 * 20 * 1.01);
        Assert.InRange(covered + open, Math.PI * 50 * 50 * 0.97, Math.PI * 50 * 50 * 1.01);

        // A second command removes the overlay within two frames.
        Assert.Contains("Spawn protection overlay off.", Run("hex protection", "frames 2"));
        Assert.Null(GameObject.Find("Cyribex.Hex.SpawnProtection"));
    }

    [Fact]
    public void ProtectionIsRefusedWithoutDebugTools()
    {
        Start(debugTools: false);
        // Even after 30 frames, no overlay appears without debug tools.
        Assert.Contains("Not available now.", Run("hex protection", "frames 30"));
        Assert.Null(GameObject.Find("Cyribex.Hex.SpawnProtection"));
    }

    [Fact]
    public void AuthorityRefusesASecondRequestWhileBusyAndEveryRequestWhileHexIsOff()
    {
        Start();
        // These calls go to the request client without the console, so only the host's own busy
        // and enabled rules apply.
        var requests = Crucible.RequestClient;
        // All four calls are sent before any frame runs, so each second call arrives while the
        // first is still in flight. Tame is refused with TameBusy behind kill, and wood with
        // SpawnBusy behind the 40 boars.
        var kill = requests.InvokeAsync<HexAreaRequest, HexKillReply>("cyribex.hex.debug_kill", new HexAreaRequest(30f), CancellationToken.None);
        var tame = requests.InvokeAsync<HexAreaRequest, HexKillReply>("cyribex.hex.debug_tame", new HexAreaRequest(30f), CancellationToken.None);
        var boars = requests.InvokeAsync<HexSpawnRequest, HexSpawnReply>("cyribex.hex.spawn",
            new HexSpawnRequest(HexSpawnKind.Creature, "Boar", 40, 1, false, false), CancellationToken.None);
        var wood = requests.InvokeAsync<HexSpawnRequest, HexSpawnReply>("cyribex.hex.spawn",
            new HexSpawnRequest(HexSpawnKind.Item, "Wood", 1, 1, false, false), CancellationToken.None);
        // Each .Result is read only after these frames have let the host answer.
        Run("frames 5");
        Assert.Equal(OperationState.Success, kill.Result.State);
        Assert.Equal(("Rejected", "TameBusy"), (tame.Result.State.ToString(), tame.Result.Code));
        Assert.Equal(40, boars.Result.Reply.Created);
        Assert.Equal(("Rejected", "SpawnBusy"), (wood.Result.State.ToString(), wood.Result.Code));

        // Hex switched off on the host: the operations and the owner command refuse and touch nothing.
        var boar = Creatures(100f).First();
        var id = boar.m_nview.GetZDO().m_uid;
        Plugin.Settings.Enabled.Value = false;
        var killing = requests.InvokeAsync<HexAreaRequest, HexKillReply>("cyribex.hex.debug_kill", new HexAreaRequest(30f), CancellationToken.None);
        var stopping = requests.InvokeAsync<bool, HexKillReply>("cyribex.hex.debug_event", true, CancellationToken.None);
        var spawning = requests.InvokeAsync<HexSpawnRequest, HexSpawnReply>("cyribex.hex.spawn",
            new HexSpawnRequest(HexSpawnKind.Item, "Wood", 1, 1, false, false), CancellationToken.None);
        // Sent with this host's own session id as the peer, asking to kill that creature within
        // radius 10 of its position.
        var owner = Crucible.PeerCommandClient.SendAsync<HexOwnerCommand, HexOwnerReply>(ZDOMan.instance.GetSessionID().ToString(),
            "cyribex.hex.debug_owner", "t1", new HexOwnerCommand(HexOwnerAction.Kill, boar.transform.position.x, boar.transform.position.y,
                boar.transform.position.z, 10f, new[] { new HexTargetId(id.UserID, id.ID) }), CancellationToken.None);
        Run("frames 3");
        Assert.Equal("KillDenied", killing.Result.Code);
        Assert.Equal("EventDenied", stopping.Result.Code);
        Assert.Equal("SpawnDenied", spawning.Result.Code);
        Assert.Equal("OwnerUnavailable", owner.Result.Code);
        Assert.False(boar.IsDead());
        // The creature is alive and the event still runs, so nothing was touched.
        Assert.NotNull(RandEventSystem.instance.GetCurrentRandomEvent());
    }

    [Fact]
    public void HostGrantsItsOwnGhostModeWhileTheSettingIsOnAndTheVanillaRuleAllows()
    {
        Start(debugTools: false);
        var ghost = Plugin.Settings.PreferenceEntries()["ghost_mode"];
        Run("frames 2");
        // With the setting off, Hex neither honours ghost mode nor puts the player in it.
        Assert.False(HexGhost.Honours(Me) || Me.InGhostMode());
        ghost.BoxedValue = true;
        Run("frames 2");
        Assert.True(HexGhost.Honours(Me) && Me.InGhostMode());

        // Under Refuse, no peer keeps the grant; a ready peer without Crucible (vanilla) takes it after the grace.
        Plugin.Settings.GhostWithVanilla.Value = GhostVanillaPolicy.Refuse;
        Run("frames 2");
        Assert.True(HexGhost.Honours(Me) && Me.InGhostMode());
        // A bare peer with uid 7 joins the host's peer list. The grant still holds after 200
        // frames and is gone after 60 more.
        ZNet.instance.m_peers.Add(new ZNetPeer(null) { m_uid = 7 });
        Run("frames 200");
        Assert.True(HexGhost.Honours(Me) && Me.InGhostMode());
        Run("frames 60");
        Assert.False(HexGhost.Honours(Me) || Me.InGhostMode());
        // Switching to Allow gives the grant back within two frames, despite the added peer.
        Plugin.Settings.GhostWithVanilla.Value = GhostVanillaPolicy.Allow;
        Run("frames 2");
        Assert.True(HexGhost.Honours(Me) && Me.InGhostMode());

        // Turning the setting off removes the grant within two frames.
        ghost.BoxedValue = false;
        Run("frames 2");
        Assert.False(HexGhost.Honours(Me) || Me.InGhostMode());
    }
}
