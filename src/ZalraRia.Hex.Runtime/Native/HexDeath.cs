/*
 * Rewrites Player.OnDeath so that five native death steps each go through a static wrapper:
 * tombstone creation, food clearing, skill reset, skill reduction and status-effect removal. A
 * wrapper skips its step when the local, owning player has the matching keep setting enabled.
 * Status effects take two phases. RemoveEffects clones the supported effects into static fields,
 * tagged with the session generation and player ID, before the native removal runs, and Tick later
 * re-adds them to the respawned local player. Tick must be polled; it discards the snapshot when
 * the generation, setting or player ID no longer match, and it waits while the dead player object
 * is still local or authority is not ready.
 */
namespace ZalraRia.Hex.Runtime.Native;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// Death savings only intervene when a protected value would otherwise be
// removed or zeroed.
internal static class HexDeath {
  /// <summary>
  /// Pending clones taken at death; null means nothing to restore, and Tick returns at once.
  /// </summary>
  private static List<StatusEffect>? savedEffects;
  private static long savedGeneration;
  private static long savedPlayerId;
  /// <summary>
  /// Tick skips while the local player is still this exact object, so restoration only targets the
  /// respawned instance.
  /// </summary>
  private static Player? deadPlayer;
  /// <summary>
  /// Delegate to StatusEffect.Setup, built on the first restore and reused afterwards.
  /// </summary>
  private static Action<StatusEffect, Character>? attach;

  /// <summary>
  /// Comparing with == true makes a null Settings or missing key count as false, so the native
  /// death step runs.
  /// </summary>
  private static bool Keep(Player? actor, string key) =>
    actor != null &&
    actor == Player.m_localPlayer &&
    actor.m_nview is { } view &&
    view.IsValid() &&
    view.IsOwner() &&
    Plugin.Settings?.Effective(key, false) == true;

  private static void Tombstone(Player player) {
    if (!Keep(player, "keep_items")) {
      player.CreateTombStone();
    }
  }

  /// <summary>
  /// The transpiler loads the Player after the original receiver, so the list arrives first and the
  /// player last.
  /// </summary>
  private static void Food(List<Player.Food> foods, Player player) {
    if (!Keep(player, "keep_food")) {
      foods.Clear();
    }
  }

  private static void ResetSkills(Skills skills, Player player) {
    if (!Keep(player, "keep_skills")) {
      skills.Clear();
    }
  }

  private static void ReduceSkills(Skills skills, Player player) {
    if (!Keep(player, "keep_skills")) {
      skills.OnDeath();
    }
  }

  /// <summary>
  /// Reset runs first so that a second death replaces any older snapshot instead of merging with
  /// it.
  /// </summary>
  private static void RemoveEffects(SEMan manager, bool quiet, Player player) {
    Reset();
    if (Keep(player, "keep_status_effects")) {
      try {
        var copies = new List<StatusEffect>();
        foreach (var effect in manager.GetStatusEffects()) {
          try {
            if (effect == null) {
              continue;
            }

            // Effects from other assemblies are not cloned; they are logged and fall through to
            // the native removal with the rest.
            if (effect.GetType().Assembly != typeof(StatusEffect).Assembly) {
              UnityEngine.Debug.LogWarning(
                "Hex leaves an unsupported external status-effect type on the native death-removal path.");
              continue;
            }

            var copy = effect.Clone();
            // Clears the copied start-effect instance list so the restored clone holds no
            // references to objects spawned for the original.
            copy.m_startEffectInstances = null;
            copies.Add(copy);
          } catch (Exception) {
            UnityEngine.Debug.LogWarning("Hex could not retain a status effect at death.");
          }
        }
        // The snapshot is tagged only after the loop completes, and the outer catch clears any
        // partial state.
        savedGeneration = Cyribex.Crucible.Plugin.Session.Generation;
        savedPlayerId = player.GetPlayerID();
        deadPlayer = player;
        savedEffects = copies;
      } catch (Exception) {
        Reset();
        UnityEngine.Debug.LogWarning("Hex could not retain status effects at death.");
      }
    }
    // Native removal always runs, even when copies were kept, because the retained effects are
    // separate clones.
    manager.RemoveAllStatusEffects(quiet);
  }

  internal static void Reset() {
    savedEffects = null;
    deadPlayer = null;
    savedPlayerId = savedGeneration = 0;
  }

  /// <summary>
  /// The checks run in order: discard on a stale session, discard on a disabled setting once
  /// authority is ready, wait for a respawned owned player, discard on a different player ID, and
  /// wait for authority.
  /// </summary>
  internal static void Tick() {
    if (savedEffects == null) {
      return;
    }
    if (!Plugin.Ready || !Plugin.Active || !Cyribex.Crucible.Plugin.IsReady ||
        savedGeneration != Cyribex.Crucible.Plugin.Session.Generation) {
      Reset();
      return;
    }
    if (Cyribex.Crucible.Plugin.Session.AuthorityReady &&
        Plugin.Settings?.Effective("keep_status_effects", false) != true) {
      Reset();
      return;
    }

    var actor = Player.m_localPlayer;
    if (actor == null || actor == deadPlayer || !HexMovement.Owned(actor)) {
      return;
    }
    // A different character ID means the snapshot belongs to someone else, so it is discarded
    // rather than applied.
    if (actor.GetPlayerID() != savedPlayerId) {
      Reset();
      return;
    }
    if (!Cyribex.Crucible.Plugin.Session.AuthorityReady) {
      return;
    }

    // Snapshot and invalidation precede a later native throw; retry is a new
    // death/session decision, never a persistent frame loop.
    var effects = savedEffects;
    Reset();
    if (!Keep(actor, "keep_status_effects")) {
      return;
    }

    var manager = actor.GetSEMan();
    foreach (var effect in effects) {
      var hash = 0;
      var added = false;
      try {
        hash = effect.NameHash();
        // Effects already present by name hash, or refused by CanAdd, are skipped without error.
        if (manager.HaveStatusEffect(hash) || !effect.CanAdd(actor)) {
          continue;
        }

        // Preserve native icon/timer scene binding while suppressing
        // StartEffects, loops, and the cloned instance list.
        manager.m_statusEffects.Add(effect);
        manager.m_statusEffectsHashSet.Add(hash);
        added = true;
        // m_time and m_ttl are captured before Setup and written back after it, so the restored
        // effect keeps the clone's timer values whatever Setup leaves.
        var start = effect.m_time;
        var ttl = effect.m_ttl;
        attach ??= AccessTools.MethodDelegate<Action<StatusEffect, Character>>(
          AccessTools.DeclaredMethod(typeof(StatusEffect), "Setup"));
        attach(effect, actor);
        effect.m_time = start;
        effect.m_ttl = ttl;
      } catch (Exception) {
        // Rollback removes the effect from both the list and the hash set so they stay in step,
        // then stops it and ignores any error from Stop.
        if (added) {
          manager.m_statusEffects.Remove(effect);
          manager.m_statusEffectsHashSet.Remove(hash);
          try {
            effect.Stop();
          } catch (Exception) {
          }
        }
        UnityEngine.Debug.LogWarning("Hex could not restore a status effect after death.");
      }
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
  private static class Death {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
      // Maps each native call to its wrapper's name and whether a Player argument must be
      // appended.
      var replacements = new Dictionary<System.Reflection.MethodInfo, (string Method, bool Receiver)> {
        [AccessTools.DeclaredMethod(typeof(Player), nameof(Player.CreateTombStone))] =
          (nameof(Tombstone), false),
        [AccessTools.DeclaredMethod(typeof(List<Player.Food>), nameof(List<Player.Food>.Clear))] =
          (nameof(Food), true),
        [AccessTools.DeclaredMethod(typeof(Skills), nameof(Skills.Clear))] =
          (nameof(ResetSkills), true),
        [AccessTools.DeclaredMethod(typeof(Skills), nameof(Skills.OnDeath))] =
          (nameof(ReduceSkills), true),
        [AccessTools.DeclaredMethod(typeof(SEMan), nameof(SEMan.RemoveAllStatusEffects))] =
          (nameof(RemoveEffects), true),
      };

      var original = instructions.ToList();
      // Each target must appear exactly once and must not start or end an exception block;
      // otherwise the transpiler throws and the patch is refused rather than applied to unexpected
      // IL.
      foreach (var target in replacements.Keys) {
        var matches = original.Where(code => code.Calls(target)).ToList();
        if (matches.Count != 1 || matches[0].blocks.Count > 0) {
          throw new InvalidOperationException("Hex death protection refused: native death call changed: " + target.Name);
        }
      }

      foreach (var code in original) {
        if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) &&
            code.operand is System.Reflection.MethodInfo method &&
            replacements.TryGetValue(method, out var replacement)) {
          if (replacement.Receiver) {
            // Pushing Player as an extra first argument is incompatible with
            // callvirt; the protected native call uses direct instance ABI.
            var receiver = new CodeInstruction(OpCodes.Ldarg_0);
            // Branch labels move to the new first instruction so jumps that targeted the call
            // still load the player.
            code.MoveLabelsTo(receiver);
            yield return receiver;
          }
          // The wrappers are static, so the opcode is always rewritten to Call.
          code.opcode = OpCodes.Call;
          code.operand = AccessTools.DeclaredMethod(typeof(HexDeath), replacement.Method);
        }
        yield return code;
      }
    }
  }
}
