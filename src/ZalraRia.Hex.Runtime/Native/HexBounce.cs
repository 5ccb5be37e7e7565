/*
 * Makes the local player jump again on landing while the "bouncy" movement option is on. A hook
 * around ground-contact updates records a landing as a pending player together with the session
 * generation at that moment. Tick then retries the jump each frame until the player leaves the
 * ground or a condition fails.
 */
using BepInEx;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static HarmonyLib.AccessTools;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Hex.Runtime.Native
{
    internal static class HexBounce
    {
        private static Player pending;
        private static long generation;

        internal static void Reset()
        {
            pending = null;
        }

        private static bool Available(Character player)
        {
            return HexMovement.On(player, "bouncy") && !player.InIntro() &&
                !player.InCutscene() && !player.IsTeleporting() &&
                !player.IsAttached() && !player.InLiquidSwimDepth() &&
                !player.IsDebugFlying() && player.m_body != null &&
                !player.m_body.isKinematic;
        }

        internal static void Tick()
        {
            var player = pending;
            if (player == null) return;
            // The pending jump is dropped when the local player has changed, the session
            // generation has moved on, the option no longer applies or the player is already off
            // the ground.
            if (player != Player.m_localPlayer || generation != CruciblePlugin.Session.Generation ||
                !Available(player) || !player.IsOnGround())
            {
                Reset();
                return;
            }
            // Blocked input keeps the jump pending for a later frame instead of dropping it.
            if (!CyribexInput.Allows(InputContext.Authoring)) return;
            player.Jump(false);
            if (!player.IsOnGround())
                Reset();
        }

        [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
        private static class Landing
        {
            private static void Prefix(Character __instance, out bool __state)
            {
                // Computed before the update runs, so the postfix judges the ground fields as they
                // were before this update changed them.
                __state = Available(__instance) && __instance.m_groundContact &&
                    __instance.m_lastGroundTouch >= .2f;
            }

            private static void Postfix(Character __instance, bool __state)
            {
                if (!__state || !Available(__instance)) return;
                // A character that is not a Player becomes null here, which Tick treats as nothing
                // pending.
                pending = __instance as Player;
                generation = CruciblePlugin.Session.Generation;
                Tick();
            }
        }

    }
}
