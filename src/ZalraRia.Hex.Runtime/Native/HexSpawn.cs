/*
 * Asks the server to spawn items or creatures and, for items sent to the inventory, picks up the
 * resulting drops locally. Execute parses console arguments; Request validates them, passes
 * settings, catalog, confirmation and mischief checks, snapshots the local player, profile, ZNet
 * and session generation, and starts one asynchronous call. Tick polls that call, checks the
 * reply, then for up to 15 seconds collects drops tagged with the reply's receipt and this
 * profile. Reset clears all shared static state, and any change to the snapshot ends the
 * operation.
 */
using ZalraRia.Cyribex.Crucible;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ZalraRia.Hex.Runtime.Native;

// Host-authoritative same-profile materialization. The guard intentionally ignores
// every non-profile world-state field: death, location, health, and stamina are locally owned.
internal static class HexSpawn {
    internal static bool Allowed => Plugin.Ready && Plugin.Active && Plugin.Settings?.Enabled.Value == true &&
                                    Plugin.Settings.Spawning.Value && HexMovement.Owned(Player.m_localPlayer) &&
                                    HexGrantHint.SpawnAllowed();
    /// <summary>
    /// One operation at a time: pending holds the server call, delivery the reply while drops are
    /// collected.
    /// </summary>
    private static Task<OperationResult<HexSpawnReply>> pending;
    private static CancellationTokenSource cancel;
    private static HexSpawnRequest request;
    private static Player actor;
    private static ZNet net;
    /// <summary>
    /// generation -1 and profile 0 mean no snapshot is held.
    /// </summary>
    private static long generation = -1, profile;
    private static HexSpawnReply delivery;
    private static readonly HashSet<ZDOID> attempted = new();
    private static float until;
    /// <summary>
    /// scan is a rotating index into ItemDrop.s_instances kept across ticks; picked counts items
    /// taken so far.
    /// </summary>
    private static int scan, picked;

    internal static string Request(HexSpawnRequest value, bool confirmed = false) {
        if (pending != null || delivery != null) return HexText.Text("spawn_busy");
        if (!Allowed) return HexText.Text("spawn_denied");
        if (!HexSpawnData.Valid(value)) return HexText.Text("spawn_help");
        HexSpawnCatalog.Entry entry = HexSpawnCatalog.Resolve(value);
        if (entry == null || !HexSpawnData.Supported(value, entry.MaxQuality, entry.Tameable))
            return HexText.Text("spawn_unsupported");
        // Larger amounts return a prompt; the caller resends with confirmed true, which Execute
        // maps from a trailing confirm.
        if (!confirmed && value.Amount > Plugin.Settings.ConfirmSpawnAbove.Value) return HexText.Format("spawn_confirm", value.Amount);
        MischiefDecision mischief = CyribexMischief.Decide("com.cyribex.hex",
            MischiefCategory.Item);
        if (!mischief.Allowed || !CyribexMischief.TryUse("com.cyribex.hex", "Spawn.Create",
                MischiefCategory.Item, HexText.Text("label_spawning"))) return HexText.Text("spawn_denied");
        Reset();
        request = value; actor = Player.m_localPlayer; net = ZNet.instance; generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
        profile = actor.GetPlayerID();
        if (profile == 0 || net == null) { Reset(); return HexText.Text("spawn_denied"); }
        try {
            cancel = new CancellationTokenSource();
            pending = ZalraRia.Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<HexSpawnRequest, HexSpawnReply>("cyribex.hex.spawn", value,
                cancel.Token);
            return HexText.Text("spawn_waiting");
        } catch { Reset(); return HexText.Text("spawn_failed"); }
    }

    // <kind> <prefab> <level> <amount> <tame|wild|inventory|drop> [confirm]
    internal static string Execute(string[] args) {
        // args[0] is not inspected; the seventh argument must be exactly confirm, and
        // NumberStyles.None accepts digits only, so signs, spaces and decimals fail.
        if (args.Length is < 6 or > 7 || (args.Length == 7 && args[6] != "confirm") ||
            !int.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out int level) ||
            !int.TryParse(args[4], NumberStyles.None, CultureInfo.InvariantCulture, out int amount))
            return HexText.Text("spawn_help");
        bool item = args[1].Equals("item", StringComparison.OrdinalIgnoreCase);
        bool creature = args[1].Equals("creature", StringComparison.OrdinalIgnoreCase);
        string mode = args[5].ToLowerInvariant();
        if (!item && !creature || item && mode != "inventory" && mode != "drop" ||
            creature && mode != "tame" && mode != "wild") return HexText.Text("spawn_help");
        // args[3] is the level and args[4] the amount; for example x item Wood 1 20 inventory asks
        // for 20 Wood at level 1 into the inventory.
        return Request(new HexSpawnRequest(item ? HexSpawnKind.Item : HexSpawnKind.Creature, args[2], amount, level,
            mode == "tame", mode == "inventory"), args.Length == 7);
    }

    /// <summary>
    /// True while the gate still passes and the local player, its ID, ZNet and session generation
    /// all match the snapshot taken in Request.
    /// </summary>
    private static bool Current => Allowed && actor != null && actor == Player.m_localPlayer &&
                                   actor.GetPlayerID() == profile && net != null && net == ZNet.instance &&
                                   generation == ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;

    internal static void Tick() {
        if (pending == null && delivery == null) return;
        // The server owns the immutable receipt; a changed session abandons local pickup
        // rather than letting a stale server pay its timeout window against the new one.
        if (!Current) {
            if (delivery != null) Notice(HexText.Format("spawn_canceled", delivery.Created, picked));
            Reset(); return;
        }
        if (pending?.IsCompleted == true) {
            // The task is detached first so a throw from GetResult is not read again next tick.
            Task<OperationResult<HexSpawnReply>> completed = pending;
            pending = null;
            cancel?.Dispose();
            cancel = null;
            try {
                OperationResult<HexSpawnReply> outcome = completed.GetAwaiter().GetResult();
                // Partial must be true exactly when fewer were made: 15 of 20 needs Partial true,
                // 20 of 20 needs false.
                if (outcome.State != OperationState.Success || outcome.Identity == null || outcome.Reply == null ||
                    outcome.Reply.Created > request.Amount || outcome.Reply.Partial != (outcome.Reply.Created != request.Amount)) {
                    Notice(HexText.Text("spawn_failed")); Reset(); return;
                }
                Notice(HexText.Format("spawn_created", outcome.Reply.Created, request.Amount));
                if (!request.Inventory || outcome.Reply.Created == 0) { Reset(); return; }
                delivery = outcome.Reply; until = Time.unscaledTime + 15f;
            } catch { Notice(HexText.Text("spawn_failed")); Reset(); return; }
        }
        if (delivery == null) return;
        List<ItemDrop> drops = ItemDrop.s_instances;
        // At most 64 drops examined and 4 picked up per tick, resuming from scan so long drop
        // lists are covered over several ticks.
        int limit = Math.Min(64, drops.Count);
        for (int pickups = 0, examined = 0; examined < limit && pickups < 4 && drops.Count > 0; examined++) {
            if (scan >= drops.Count) scan = 0;
            ItemDrop drop = drops[scan++];
            ZDOID id = ZDOID.None;
            try {
                ZNetView view = drop != null ? drop.m_nview : null;
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                id = zdo.m_uid;
                if (attempted.Contains(id) || zdo.GetString("miteRen.Hex.SpawnReceipt", "") != delivery.Receipt ||
                    zdo.GetLong("miteRen.Hex.SpawnActor", 0L) != profile) continue;
                int count = zdo.GetInt("miteRen.Hex.SpawnStack", 0);
                if (count < 1 || count > delivery.Created) { attempted.Add(id); continue; }
                // Unowned drops request ownership and stay unmarked, so a later tick retries them.
                if (!view.IsOwner()) { drop.RequestOwn(); continue; }
                drop.Load();
                if (drop.m_itemData.m_stack != count) { attempted.Add(id); continue; }
                if (!drop.CanPickup(true)) continue;
                if (!Current) { Notice(HexText.Format("spawn_canceled", delivery.Created, picked)); Reset(); return; }
                // Marked before pickup so a failed or partial pickup is not repeated.
                attempted.Add(id);
                pickups++;
                // A full pickup counts the tagged stack, otherwise what was taken from it, or 0 if
                // the drop is gone; count 10 with 3 left gives 7.
                int added = actor.Pickup(drop.gameObject, false, true) ? count :
                    drop != null ? Math.Max(0, count - drop.m_itemData.m_stack) : 0;
                picked = Math.Min(delivery.Created, picked + Math.Min(count, added));
                if (drop != null && view != null && view.IsValid() && view.IsOwner()) drop.Save();
            } catch { if (id != ZDOID.None) attempted.Add(id); }
        }
        if (picked >= delivery.Created || Time.unscaledTime >= until) {
            Notice(HexText.Format("spawn_delivered", delivery.Created, picked)); Reset();
        }
    }

    private static void Notice(string text) {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }

    internal static void Reset() {
        CancellationTokenSource source = cancel;
        cancel = null;
        try { source?.Cancel(); } catch { } finally { source?.Dispose(); }
        // A still-running call gets a continuation that reads its exception if it faults, so the
        // fault is observed after the reference is dropped.
        if (pending != null) pending.ContinueWith(task => _ = task.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        pending = null; request = null; delivery = null; actor = null; net = null; profile = 0;
        generation = -1; scan = picked = 0; until = 0f; attempted.Clear();
    }
}
