/*
 * Replaces the maximum carry weight of the local owned player through a late postfix on
 * Player.GetMaxCarryWeight. When that capacity comes out as positive infinity, it also rewrites
 * the inventory screen's weight text to show the rounded-up total over an infinity sign. The
 * readout prefix relies on the capacity patch because it calls the patched GetMaxCarryWeight to
 * decide.
 */
using HarmonyLib;

namespace ZalraRia.Hex.Runtime.Native
{
    /// <summary>Changes the local player's carry capacity and its inventory weight readout.</summary>
    internal static class HexCarry
    {
        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static class Capacity
        {
            /// <summary>
            /// Priority.Last runs this postfix after other postfixes, so it sees their result and
            /// has the final say.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance, ref float __result)
            {
                // Other players keep the native value, and so does every player until settings
                // exist.
                if (!HexMovement.Owned(__instance) || Plugin.Settings == null) return;
                __result = HexCatalog.CarryCapacity(__result,
                    Plugin.Settings.Effective<bool>("no_carry_limit", false),
                    Plugin.Settings.Effective<int>("custom_carry_weight", 0));
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateInventoryWeight")]
        private static class NativeReadout
        {
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(InventoryGui __instance, Player player, bool __runOriginal)
            {
                // When an earlier prefix has already cancelled the native update, this one does
                // nothing either.
                if (!__runOriginal) return false;
                if (!HexMovement.Owned(player) || __instance.m_weight == null ||
                    !float.IsPositiveInfinity(player.GetMaxCarryWeight())) return true;
                // For example, a total weight of 123.2 shows as "124/∞".
                __instance.m_weight.text = UnityEngine.Mathf.CeilToInt(
                    player.GetInventory().GetTotalWeight()) + "/∞";
                // Returning false skips the native update, which would otherwise overwrite this
                // text.
                return false;
            }
        }
    }
}
