namespace ZalraRia.Hex.Runtime.Native;

using HarmonyLib;

internal static class HexFood {
  // The native food timers count down here; while the setting is on they stand still.
  [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
  private static class Degradation {
    private static bool Prefix(Player __instance) => !HexMovement.On(__instance, "disable_food_degradation");
  }
}
