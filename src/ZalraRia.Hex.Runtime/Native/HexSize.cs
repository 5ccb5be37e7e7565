/*
 * Scales the local player's avatar by a configured size factor and publishes that scale to other
 * clients through the avatar's ZDO. Harmony patches turn on scale syncing for player
 * ZSyncTransforms as they wake or are enabled, and turn it back off only for instances switched on
 * here. Tick captures the unscaled baseline once, reapplies baseline times factor, and writes the
 * ZDO only on change. Release, reached from Tick, disabling, death, teleport and some attachments,
 * restores the baseline and the ZDO value unless something else changed them meanwhile.
 */
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ZalraRia.Hex.Runtime.Native;

internal static class HexSize {
    /// <summary>
    /// Holds only components whose scale syncing was switched on here, so OnDisable and Shutdown
    /// never turn off syncing that was already on.
    /// </summary>
    private static readonly HashSet<ZSyncTransform> enabledSync = new();
    /// <summary>
    /// The player currently resized, null when none; baseline is its scale before the factor,
    /// applied the last scale written, generation the session generation at capture.
    /// </summary>
    private static Player actor;
    private static Vector3 baseline;
    private static Vector3 applied;
    private static long generation;

    [HarmonyPatch] private static class PlayerSync {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.DeclaredMethod(typeof(ZSyncTransform), "Awake");
            yield return AccessTools.DeclaredMethod(typeof(ZSyncTransform), "OnEnable");
        }

        private static void Postfix(ZSyncTransform __instance) {
            EnableSync(__instance);
        }
    }

    [HarmonyPatch(typeof(ZSyncTransform), "OnDisable")] private static class RemoveSync {
        private static void Prefix(ZSyncTransform __instance) {
            // Restores the resized avatar before its sync component stops, then clears the flag
            // only if this class set it.
            if (actor != null && actor.GetComponent<ZSyncTransform>() == __instance) Release();
            if (enabledSync.Remove(__instance) && __instance.m_syncScale) __instance.m_syncScale = false;
        }
    }

    [HarmonyPatch(typeof(Player), "AttachStart")] private static class Attach {
        private static void Prefix(Player __instance, bool isBed, bool onShip) {
            // Only bed, ship and riding attachments drop the size; other attachments keep it.
            if (actor == __instance && (isBed || onShip || __instance.IsRiding())) Release();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")] private static class Death {
        private static void Prefix(Player __instance) { if (actor == __instance) Release(); }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")] private static class Teleport {
        private static void Prefix(Player __instance) { if (actor == __instance) Release(); }
    }

    internal static void Initialize() {
        foreach (Player player in Player.GetAllPlayers()) EnableSync(player.GetComponent<ZSyncTransform>());
    }

    private static void EnableSync(ZSyncTransform sync) {
        // Skips objects without a Player and components already syncing, so enabledSync holds only
        // ones switched on here.
        if (!Plugin.Active || sync == null || sync.GetComponent<Player>() == null || sync.m_syncScale) return;
        sync.m_syncScale = true;
        enabledSync.Add(sync);
    }

    private static bool NetworkOwner(Player player) => player != null && player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner();

    private static bool Finite(Vector3 value) => !float.IsNaN(value.x) && !float.IsNaN(value.y) &&
                                                 !float.IsNaN(value.z) && !float.IsInfinity(value.x) &&
                                                 !float.IsInfinity(value.y) && !float.IsInfinity(value.z);

    private static bool Eligible(Player player) => HexMovement.Owned(player) && !player.InBed() &&
                                                   !player.IsRiding() && !player.IsAttachedToShip() &&
                                                   !player.IsTeleporting() && !player.InIntro() &&
                                                   !player.InCutscene() && player.GetHealth() > 0f;

    internal static void Tick() {
        Player player = Player.m_localPlayer;
        // A different local player or a new session generation means the captured baseline is
        // stale, so it is restored first.
        if (actor != null && (actor != player || generation != ZalraRia.Cyribex.Crucible.Plugin.Session.Generation)) Release();
        float factor = HexCatalog.SizeFactor(Plugin.Settings?.Effective("player_size", 100) ?? 100);
        ZSyncTransform sync = player != null ? player.GetComponent<ZSyncTransform>() : null;
        // A factor of exactly 1 or any ineligible state restores instead of resizing; Release does
        // nothing when no actor is captured.
        if (factor == 1f || !Eligible(player) || sync == null || !sync.m_syncScale) { Release(); return; }
        Vector3 scale = player.transform.localScale;
        // Vector3.Equals compares components exactly, so any outside change since the last write
        // forces a publish.
        bool publish = actor == null || !scale.Equals(applied);
        if (!Finite(scale)) { Release(); return; }
        if (actor == null) {
            actor = player;
            generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
            baseline = scale;
            applied = scale;
        }
        // The network owner is the only avatar writer. Another instance's echo only refreshes provenance.
        else if (!scale.Equals(applied)) baseline = scale;
        // Example: baseline (1,1,1) and factor 1.5 give target (1.5,1.5,1.5); next tick scale
        // equals applied and nothing is published; if something sets scale to (2,2,2), baseline
        // becomes (2,2,2) and target (3,3,3).
        Vector3 target = baseline * factor;
        if (!Finite(target)) { Release(); return; }
        publish |= !target.Equals(applied);
        if (!scale.Equals(target)) player.transform.localScale = target;
        applied = target;
        ZDO zdo = player.m_nview.GetZDO();
        if (publish) zdo.Set(ZDOVars.s_scaleHash, applied);
    }

    internal static void Release() {
        Player player = actor;
        actor = null;
        if (!NetworkOwner(player)) return;
        Vector3 scale = player.transform.localScale;
        if (!Finite(scale)) return;
        // The scale is undone only while it still equals the value written here; an outside change
        // is kept.
        if (scale.Equals(applied)) {
            scale = baseline;
            player.transform.localScale = scale;
        }
        ZDO zdo = player.m_nview.GetZDO();
        // The ZDO is overwritten only while it still holds the applied value, so a newer value
        // from elsewhere survives.
        if (zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero).Equals(applied)) zdo.Set(ZDOVars.s_scaleHash, scale);
    }

    internal static void Shutdown() {
        Release();
        foreach (ZSyncTransform sync in enabledSync) if (sync != null && sync.m_syncScale) sync.m_syncScale = false;
        enabledSync.Clear();
    }
}
