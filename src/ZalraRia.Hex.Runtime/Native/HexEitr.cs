namespace ZalraRia.Hex.Runtime.Native;

using BepInEx.Configuration;
using HarmonyLib;

internal static class HexEitr {
  private static bool On(Character? actor) => HexMovement.On(actor, "unlimited_eitr");
  private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

  // Drinking and every spell/gesture/projectile boundary debit through this
  // parameterized native API; nonpositive refunds/resets are outside cost.
  [HarmonyPatch(typeof(Player), nameof(Player.UseEitr))]
  private static class Consumption {
    /// <summary>
    /// Only positive, finite costs are zeroed; refunds, zero and NaN pass unchanged.
    /// </summary>
    private static void Prefix(Player __instance, ref float v) {
      if (v > 0f && Finite(v) && On(__instance)) {
        v = 0;
      }
    }
  }

  // Guardians, traveling spells, and non-consuming Telekinesis/Jack-o gates
  // call this availability boundary immediately before the actual debit.
  [HarmonyPatch(typeof(Player), nameof(Player.HaveEitr))]
  private static class Availability {
    /// <summary>
    /// Any finite amount, negative included, reports as available.
    /// </summary>
    private static void Postfix(Player __instance, float amount, ref bool __result) {
      if (Finite(amount) && On(__instance)) {
        __result = true;
      }
    }
  }

  [HarmonyPatch(typeof(Character), nameof(Character.TryUseEitr))]
  private static class NativeUseGate {
    private static bool Prefix(Character __instance, float eitrUse, ref bool __result) {
      // Nonpositive or nonfinite uses, or the feature being off, go to the native code. Otherwise
      // success is reported and nothing is deducted.
      if (eitrUse <= 0f || !Finite(eitrUse) || !On(__instance)) {
        return true;
      }
      __result = true;
      return false;
    }
  }
}
