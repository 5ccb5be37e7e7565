using System;
using UnityEngine;

namespace ZalraRia.Hex.Runtime.Native;

/// <summary>
/// God mode, ghost mode, fly, noclip and freecam on the local player. Each native flag is taken
/// over only while its setting asks for it: the value found is kept and handed back on release,
/// unless something else has changed the flag since.
/// </summary>
internal static class HexModes
{
    private sealed class Mode
    {
        private readonly Func<bool> read;
        private readonly Action<bool> write;
        private bool owned, saved, applied;

        internal Mode(Func<bool> read, Action<bool> write) { this.read = read; this.write = write; }

        internal void Apply(bool wanted)
        {
            // A flag rewritten by something else is no longer ours to restore.
            if (owned && read() != applied) owned = false;
            if (!wanted) { Release(); return; }
            if (!owned) { saved = read(); owned = true; }
            applied = true;
            if (!read()) write(true);
        }

        /// <summary>Hands the flag back; handBack false only forgets it (its object is gone).</summary>
        internal void Release(bool handBack = true)
        {
            bool mine = owned;
            owned = false;
            try { if (mine && handBack && read() == applied) write(saved); }
            catch { Debug.LogWarning("Hex could not hand a native mode back."); }
        }
    }

    private static Player? actor;
    private static GameCamera? camera;
    private static long generation = -1;
    private static readonly Mode god = new(() => actor!.InGodMode(), value => actor!.SetGodMode(value));
    private static readonly Mode ghost = new(() => actor!.InGhostMode(), value => actor!.SetGhostMode(value));
    private static readonly Mode fly = new(() => actor!.m_debugFly, value => actor!.m_debugFly = value);
    private static readonly Mode noclip = new(() => !actor!.m_collider.enabled, value => actor!.m_collider.enabled = !value);
    private static readonly Mode freecam = new(() => camera!.m_freeFly, value => camera!.m_freeFly = value);

    internal static void Tick()
    {
        Player local = Player.m_localPlayer;
        if (actor is not null && (!actor || actor != local || generation != Cyribex.Crucible.Plugin.Session.Generation)) Restore();
        if (camera is not null && camera != GameCamera.instance) { freecam.Release(camera != null); camera = null; }
        if (actor is null && !HexMovement.Owned(local)) return;
        actor = local;
        generation = Cyribex.Crucible.Plugin.Session.Generation;
        bool clip = HexMovement.On(local, "noclip") && local.m_collider != null;
        god.Apply(HexMovement.On(local, "god_mode"));
        ghost.Apply(HexGhost.Honours(local));
        // Noclip flies too, or the player would fall through the ground.
        fly.Apply(HexMovement.On(local, "fly") || clip);
        if (local.m_collider != null) noclip.Apply(clip);
        camera ??= GameCamera.instance;
        if (camera != null) freecam.Apply(HexMovement.On(local, "freecam"));
    }

    internal static void Restore()
    {
        try
        {
            if (camera is not null) freecam.Release(camera != null);
            bool alive = actor;
            noclip.Release(alive && actor!.m_collider != null);
            fly.Release(alive);
            ghost.Release(alive);
            god.Release(alive);
        }
        finally
        {
            actor = null;
            camera = null;
            generation = -1;
        }
    }
}
