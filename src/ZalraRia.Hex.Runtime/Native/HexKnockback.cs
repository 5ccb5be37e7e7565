/*
 * Multiplies a hit's push force by ten when the attacker has super_knockback on and the target is
 * a living non-player character with a valid network view, and puts the force back once
 * Character.Damage finishes. The prefix passes the hit and its OwnedScale to the finalizer through
 * PushState. A default state with no hit tells the finalizer nothing was changed.
 */
using HarmonyLib;

namespace ZalraRia.Hex.Runtime.Native
{
    /// <summary>Scales knockback only on hits against non-player creatures.</summary>
    internal static class HexKnockback
    {
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class OutgoingCreatureHit
        {
            private static void Prefix(Character __instance, HitData hit, out PushState __state)
            {
                // Starting from default leaves Hit null on every early return, so the finalizer
                // skips restoring.
                __state = default(PushState);
                // Zero, negative, NaN or infinite forces are left untouched.
                if (__instance == null || __instance.IsPlayer() ||
                    __instance.IsDead() || __instance.m_nview == null ||
                    !__instance.m_nview.IsValid() || hit == null ||
                    !HexMovement.On(hit.GetAttacker(), "super_knockback") ||
                    hit.m_pushForce <= 0f || float.IsNaN(hit.m_pushForce) ||
                    float.IsInfinity(hit.m_pushForce)) return;
                __state = new PushState
                {
                    Hit = hit,
                    Force = new OwnedScale(hit.m_pushForce, 10f)
                };
                // If scaling gives infinity, the state is cleared, the hit keeps its original
                // force and the finalizer does nothing.
                if (float.IsInfinity(__state.Force.Applied))
                {
                    __state = default(PushState);
                    return;
                }
                hit.m_pushForce = __state.Force.Applied;
            }
            /// <summary>
            /// A finalizer runs whether or not Damage throws, so the force is restored on both
            /// paths; Restore is given the force as it stands after the damage code ran.
            /// </summary>
            private static void Finalizer(PushState __state)
            {
                if (__state.Hit != null)
                    __state.Hit.m_pushForce = __state.Force.Restore(__state.Hit.m_pushForce);
            }
        }

        private struct PushState
        {
            internal HitData Hit;
            internal OwnedScale Force;
        }
    }
}
