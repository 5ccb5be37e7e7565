using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Hex.Runtime.Native;

/// <summary>
/// Who the cheat settings act on (the local player, owned here), the factors in force, moon
/// gravity, and the patches for stamina, jumps, jump power and the run and swim speeds.
/// </summary>
internal static class HexMovement
{
    /// <summary>Share of gravity that moon gravity takes away, leaving about a sixth.</summary>
    private const float MoonCounter = 5f / 6f;
    private static Character? jumping;

    internal static bool Owned(Character? actor) =>
        actor != null && actor == Player.m_localPlayer &&
        actor.m_nview is { } view && view.IsValid() && view.IsOwner();

    internal static bool On(Character? actor, string key) =>
        Owned(actor) && Plugin.Settings?.Effective(key, false) == true;

    internal static float Factor(Character? actor, string key)
    {
        if (!Owned(actor) || Plugin.Settings == null) return 1f;
        int percent = Plugin.Settings.Effective(key, 100);
        return key == "jump_power" ? HexCatalog.JumpFactor(percent) : HexCatalog.SpeedFactor(percent);
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>Runs each FixedUpdate: takes most of gravity away from the airborne local player.</summary>
    internal static void ApplyGravity()
    {
        Player local = Player.m_localPlayer;
        if (!On(local, "moon_gravity")) return;
        Rigidbody body = local.m_body;
        if (body == null || body.isKinematic || !body.useGravity || local.IsDebugFlying() ||
            local.IsOnGround() || local.InLiquidSwimDepth()) return;
        body.AddForce(-Physics.gravity * MoonCounter, ForceMode.Acceleration);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    private static class Stamina
    {
        /// <summary>Only positive, finite costs are zeroed.</summary>
        private static void Prefix(Player __instance, ref float v)
        {
            if (v > 0f && Finite(v) && On(__instance, "unlimited_stamina")) v = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveStamina))]
    private static class StaminaAvailable
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (On(__instance, "unlimited_stamina")) __result = true;
        }
    }

    /// <summary>
    /// Jump power scales the jump force for the call; infinite jumps let the ground check inside
    /// the jump pass while airborne.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    private static class Jump
    {
        private static void Prefix(Character __instance, out OwnedScale __state)
        {
            __state = new OwnedScale(__instance.m_jumpForce, Factor(__instance, "jump_power"));
            __instance.m_jumpForce = __state.Applied;
            jumping = On(__instance, "infinite_jumps") ? __instance : null;
        }

        private static void Finalizer(Character __instance, OwnedScale __state)
        {
            jumping = null;
            __instance.m_jumpForce = __state.Restore(__instance.m_jumpForce);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.IsOnGround))]
    private static class Ground
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            if (jumping != null && ReferenceEquals(jumping, __instance)) __result = true;
        }
    }

    /// <summary>
    /// Run speed scales the jog and sprint speeds, swim speed the swim speed; walk, fly and mounted
    /// speeds are HexSpeeds'.
    /// </summary>
    [HarmonyPatch]
    private static class Speeds
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(Character), "UpdateWalking");
            yield return AccessTools.DeclaredMethod(typeof(Character), "UpdateSwimming");
        }

        private static void Prefix(Character __instance, out (OwnedScale Jog, OwnedScale Run, OwnedScale Swim) __state)
        {
            float run = Factor(__instance, "run_speed");
            __state = (new OwnedScale(__instance.m_speed, run), new OwnedScale(__instance.m_runSpeed, run),
                new OwnedScale(__instance.m_swimSpeed, Factor(__instance, "swim_speed")));
            __instance.m_speed = __state.Jog.Applied;
            __instance.m_runSpeed = __state.Run.Applied;
            __instance.m_swimSpeed = __state.Swim.Applied;
        }

        private static void Finalizer(Character __instance, (OwnedScale Jog, OwnedScale Run, OwnedScale Swim) __state)
        {
            __instance.m_speed = __state.Jog.Restore(__instance.m_speed);
            __instance.m_runSpeed = __state.Run.Restore(__instance.m_runSpeed);
            __instance.m_swimSpeed = __state.Swim.Restore(__instance.m_swimSpeed);
        }
    }
}
