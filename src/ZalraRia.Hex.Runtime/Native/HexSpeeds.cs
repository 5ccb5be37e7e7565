/*
 * Scales debug-flight speed and the movement speeds of characters, mainly when the local player
 * rides them. A transpiler inserts a call to FlySpeed after each of the two float conversions of
 * Character.m_debugFlySpeed in UpdateDebugFly. A prefix and finalizer pair on UpdateWalking and
 * UpdateSwimming writes scaled speeds into the character's fields for the duration of the call and
 * then restores them through the OwnedScale values kept in MountState.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace ZalraRia.Hex.Runtime.Native
{
    internal static class HexSpeeds
    {
        /// <summary>
        /// Receives the already converted float from the stack plus the character that the
        /// transpiler pushes as argument zero.
        /// </summary>
        private static float FlySpeed(float native, Character actor)
        {
            return native * HexMovement.Factor(actor, "fly_speed");
        }

        [HarmonyPatch(typeof(Character), "UpdateDebugFly")]
        private static class Fly
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                FieldInfo field = AccessTools.Field(typeof(Character), "m_debugFlySpeed");
                List<(CodeInstruction, int)> matches = new List<(CodeInstruction, int)>();
                for (int index = 0; index < codes.Count; index++)
                {
                    CodeInstruction code = codes[index];
                    // m_debugFlySpeed is read as a static field, so only ldsfld instructions on
                    // that field match.
                    if (code.opcode != OpCodes.Ldsfld || !Equals(code.operand, field)) continue;
                    matches.Add((code, index));
                }
                // The transpiler refuses unless there are exactly two reads, each immediately
                // followed by conv.r4. Throwing makes the Harmony patch fail instead of inserting
                // calls at unexpected places.
                if (matches.Count != 2 || matches.Exists(pair =>
                    pair.Item2 + 1 >= codes.Count || codes[pair.Item2 + 1].opcode != OpCodes.Conv_R4))
                    throw new InvalidOperationException(
                        "Hex fly speed refused: native debug-flight speed reads changed.");
                List<CodeInstruction> conversions = new List<CodeInstruction>();
                foreach (var match in matches) conversions.Add(codes[match.Item2 + 1]);
                // After each matched conv.r4, ldarg.0 pushes the Character and the call replaces
                // the float with native × factor; a read of 20 with factor 3 leaves 60f on the
                // stack.
                foreach (CodeInstruction code in codes)
                {
                    yield return code;
                    if (conversions.Contains(code))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Call,
                            AccessTools.DeclaredMethod(typeof(HexSpeeds), "FlySpeed"));
                    }
                }
            }
        }

        /// <summary>
        /// Returns 1 unless the character is a living, network-owned non-player whose Sadle belongs
        /// to it and is used locally while the local owned player is attached; otherwise it returns
        /// the player's mounted_speed factor.
        /// </summary>
        private static float MountFactor(Character mount)
        {
            Player actor = Player.m_localPlayer;
            if (!HexMovement.Owned(actor) || mount == null || mount.IsPlayer() || mount.IsDead() ||
                mount.m_nview == null || !mount.m_nview.IsValid() || !mount.m_nview.IsOwner())
                return 1f;
            Sadle sadle = mount.GetComponentInChildren<Sadle>();
            if (sadle == null || sadle.m_character != mount || !sadle.IsLocalUser() ||
                !actor.IsAttached()) return 1f;
            return HexMovement.Factor(actor, "mounted_speed");
        }
        [HarmonyPatch]
        private static class Mount
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(Character), "UpdateWalking");
                yield return AccessTools.DeclaredMethod(typeof(Character), "UpdateSwimming");
            }
            /// <summary>
            /// Runs for every character. Walk also includes the character's own walk_speed factor,
            /// so it can change even when MountFactor returns 1.
            /// </summary>
            private static void Prefix(Character __instance, out MountState __state)
            {
                float factor = MountFactor(__instance);
                __state = new MountState
                {
                    Jog = new OwnedScale(__instance.m_speed, factor),
                    Walk = new OwnedScale(__instance.m_walkSpeed, factor * HexMovement.Factor(__instance, "walk_speed")),
                    Run = new OwnedScale(__instance.m_runSpeed, factor),
                    Swim = new OwnedScale(__instance.m_swimSpeed, factor)
                };
                __instance.m_speed = __state.Jog.Applied;
                __instance.m_walkSpeed = __state.Walk.Applied;
                __instance.m_runSpeed = __state.Run.Applied;
                __instance.m_swimSpeed = __state.Swim.Applied;
            }
            /// <summary>
            /// Runs even if the patched method throws. Each Restore is given the field's current
            /// value, which may have been changed during the call.
            /// </summary>
            private static void Finalizer(Character __instance, MountState __state)
            {
                 __instance.m_speed = __state.Jog.Restore(__instance.m_speed);
                 __instance.m_walkSpeed = __state.Walk.Restore(__instance.m_walkSpeed);
                 __instance.m_runSpeed = __state.Run.Restore(__instance.m_runSpeed);
                 __instance.m_swimSpeed = __state.Swim.Restore(__instance.m_swimSpeed);
             }
        }
        private struct MountState
        {
            public OwnedScale Jog, Walk, Run, Swim;
        }
    }
}
