/*
 * Stops item durability loss for actors whose "disable_durability_loss" setting is on according to
 * HexMovement.On. Armor damage and timed equipment drain are skipped by prefixes that return
 * false. Blocking, placement, repair and five Attack methods instead get a Prefix/Finalizer pair.
 * The prefix records one item's durability in a WearState, and the finalizer raises it back
 * afterward. Prefixes run at very high priority and finalizers last, so the snapshot brackets
 * other patches. Because Harmony runs finalizers even when the method throws, the restore happens
 * on that path too.
 */
namespace ZalraRia.Hex.Runtime.Native;

using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

internal static class HexDurability {
  private static bool On(Character? actor) => HexMovement.On(actor, "disable_durability_loss");

  /// <summary>
  /// Passed from prefix to finalizer through Harmony's __state and never changed after
  /// construction.
  /// </summary>
  private readonly struct WearState {
    internal readonly ItemDrop.ItemData? Item;
    internal readonly float Before;

    internal WearState(Character actor, ItemDrop.ItemData? item) {
      // An item is tracked only when the setting is on, the item is non-null and it is in the
      // humanoid's inventory; otherwise Item is null and Restore does nothing.
      Item = On(actor) && item != null &&
             actor is Humanoid humanoid &&
             humanoid.GetInventory().ContainsItem(item)
        ? item
        : null;
      Before = Item?.m_durability ?? 0f;
    }

    internal void Restore(Character actor) {
      // Restore only raises durability, and only when it dropped during the call and the item is
      // still held; gains made during the call are kept.
      if (Item != null && On(actor) &&
          actor is Humanoid humanoid &&
          humanoid.GetInventory().ContainsItem(Item) &&
          Before > Item.m_durability) {
        // With Before=100 and a current 80, the result is 100-(20*0)=100, the pre-call value; Max
        // keeps the result at 0 or above.
        Item.m_durability = Mathf.Max(
          0f, Before - ((Before - Item.m_durability) * 0f));
      }
    }
  }

  // Humanoid.BlockAttack sacrifices the equipped shield.
  [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
  private static class Block {
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Humanoid __instance, out WearState __state) {
      __state = new WearState(__instance, __instance.GetCurrentBlocker());
    }

    [HarmonyPriority(Priority.Last)]
    private static void Finalizer(Humanoid __instance, WearState __state) {
      __state.Restore(__instance);
    }
  }

  // Player intentionally overrides DamageArmorDurability to damage all armor.
  [HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
  private static class Armor {
    /// <summary>
    /// Returning false skips the native armor damage entirely while the setting is on.
    /// </summary>
    private static bool Prefix(Player __instance) => !On(__instance);
  }

  [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
  private static class TimedWear {
    /// <summary>
    /// Native drain is skipped only when the setting is on, durability is above zero and the item
    /// is in the inventory; zero or NaN durability lets native code run.
    /// </summary>
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item) =>
      !On(__instance) || !(item.m_durability > 0f) || !__instance.GetInventory().ContainsItem(item);
  }

  // Placement consumes exactly the selected tool's durability. RepairTool is
  // a single durability boundary; repairing items remains intact.
  [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
  private static class Placement {
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Player __instance, out WearState __state) {
      // Placement tracks the right-hand item.
      __state = new WearState(__instance, __instance.m_rightItem);
    }

    [HarmonyPriority(Priority.Last)]
    private static void Finalizer(Player __instance, WearState __state) {
      __state.Restore(__instance);
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
  private static class RepairTool {
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Player __instance, ItemDrop.ItemData toolItem, out WearState __state) {
      __state = new WearState(__instance, toolItem);
    }

    [HarmonyPriority(Priority.Last)]
    private static void Finalizer(Player __instance, WearState __state) {
      __state.Restore(__instance);
    }
  }

  // Attack's native targets are the complete ItemDrop.ItemData durability
  // boundaries for melee, ranged, area, opening, and projectile/block endings.
  [HarmonyPatch]
  private static class AttackWear {
    /// <summary>
    /// All five Attack methods share the same prefix and finalizer pair below.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() {
      foreach (var method in new[] {
                 nameof(Attack.OnAttackTrigger),
                 nameof(Attack.ProjectileAttackTriggered),
                 nameof(Attack.DoNonAttack),
                 nameof(Attack.DoAreaAttack),
                 nameof(Attack.DoMeleeAttack),
               }) {
        yield return AccessTools.DeclaredMethod(typeof(Attack), method);
      }
    }

    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Attack __instance, out WearState __state) {
      // Tracks the attack's weapon for its character; a non-humanoid character leaves Item null.
      __state = new WearState(__instance.m_character, __instance.m_weapon);
    }

    [HarmonyPriority(Priority.Last)]
    private static void Finalizer(Attack __instance, WearState __state) {
      __state.Restore(__instance.m_character);
    }
  }
}
