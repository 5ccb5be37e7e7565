/*
 * Provides local debug actions: a fly toggle, a no-placement-cost build toggle, radius
 * kill/drops/tame requests, events, a Shift+C time-of-day and field-of-view view, and
 * Ctrl+middle-click map teleport. Each action is gated by Tools and a CyribexMischief permission
 * check. Build mode and view change native player and camera state. The code records the prior
 * value along with the player, ZNet instance and session generation, and restores it only while
 * the current value still equals the one it applied. Tick must run every frame: it drops stale
 * captures, gives up ownership when something else changed the value, releases build or view when
 * its conditions lapse, and polls hotkeys.
 */
using HarmonyLib;
using System;
using System.Reflection.Emit;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Hex.Runtime.Native;

internal static class HexDebug {
  private static Player? actor;
  private static ZNet? net;
  /// <summary>
  /// When this owner reports ownership, TimberInstalled is true and build toggling is deferred with
  /// the debug_timbers_owner text.
  /// </summary>
  private static readonly FeatureLink buildOwner =
    new(FeatureOwnerContract.Id("debug_build"));

  internal static bool TimberInstalled =>
    buildOwner.TryOwned(
      Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Services.Capabilities : null, out _);

  /// <summary>
  /// ownsBuild marks that the player's current placement-cost flag is Hex's applied value;
  /// savedBuild is the value to restore.
  /// </summary>
  private static bool ownsBuild, savedBuild, appliedBuild;
  /// <summary>
  /// -1 means no identity is captured; Capture sets it to the current session generation.
  /// </summary>
  private static long generation = -1;
  private static bool viewing, viewAllowed;
  private static GameCamera? viewCamera;
  /// <summary>
  /// -1 means no field of view is saved or applied; ReleaseView checks savedFov &gt; 0 before
  /// restoring.
  /// </summary>
  private static float savedFov = -1f, appliedFov = -1f;

  internal static bool Mode => Plugin.Settings?.Effective("debug_mode", false) ?? false;

  /// <summary>
  /// Requires the plugin to be ready, active and enabled, the product to be active, either
  /// DebugTools or debug mode, and an owned local player.
  /// </summary>
  internal static bool Tools =>
    Plugin.Ready && Plugin.Active && Plugin.Settings is { Enabled.Value: true } &&
    CyribexAuthority.ProductActive("com.cyribex.hex", out _) &&
    (Plugin.Settings.DebugTools.Value || Mode) &&
    HexMovement.Owned(Player.m_localPlayer);

  /// <summary>
  /// These eight IDs and categories must match what Id and Category return for each action.
  /// </summary>
  internal static void Initialize() {
    CyribexMischief.Cheats.Tag("com.cyribex.hex", "Debug.Fly", MischiefCategory.Movement);
    CyribexMischief.Cheats.Tag("com.cyribex.hex", "Debug.Build", MischiefCategory.World);
    CyribexMischief.Cheats.Tag("com.cyribex.hex", "Debug.Kill", MischiefCategory.Combat);
    CyribexMischief.Cheats.Tag("com.cyribex.hex", "Debug.Drops", MischiefCategory.Combat);
    CyribexMischief.Cheats.Tag("com.cyribex.hex", "Debug.Tame", MischiefCategory.Combat);
    CyribexMischief.Cheats.Tag("com.cyribex.hex", "Debug.Event", MischiefCategory.Combat);
    CyribexMischief.Cheats.Tag("com.cyribex.hex", "Debug.Teleport", MischiefCategory.Movement);
    CyribexMischief.Cheats.Tag("com.cyribex.hex", "Debug.View", MischiefCategory.Movement);
  }

  /// <summary>
  /// For example, "view" maps to Movement, "build" to World, and anything else, including "drops",
  /// to Combat.
  /// </summary>
  private static MischiefCategory Category(string action) =>
    action == "fly" || action == "teleport" || action == "view" ? MischiefCategory.Movement :
    action == "build" ? MischiefCategory.World : MischiefCategory.Combat;
  /// <summary>
  /// Any action not listed falls back to "Debug.Drops".
  /// </summary>
  private static string Id(string action) =>
    action == "fly" ? "Debug.Fly" : action == "build" ? "Debug.Build" :
    action == "kill" ? "Debug.Kill" : action == "tame" ? "Debug.Tame" :
    action == "event" ? "Debug.Event" : action == "teleport" ? "Debug.Teleport" :
    action == "view" ? "Debug.View" : "Debug.Drops";

  /// <summary>
  /// When native debug is active with cheats enabled, Tick releases the view and skips hotkeys, and
  /// map teleport leaves the click to native code.
  /// </summary>
  private static bool NativeDebug =>
    Player.m_debugMode && Console.instance is { } console && console.IsCheatsEnabled();

  /// <summary>
  /// Movement and world actions go straight to TryUse; the four combat actions first need the world
  /// allowed and the combat category allowed.
  /// </summary>
  private static bool Permit(string action) {
    if (!Tools) {
      return false;
    }
    if (action is not ("kill" or "drops" or "tame" or "event")) {
      return CyribexMischief.TryUse("com.cyribex.hex", Id(action), Category(action), HexText.Text("debug_" + action));
    }
    if (!HexGrantHint.WorldAllowed()) {
      return false;
    }
    if (!CyribexMischief.Decide("com.cyribex.hex", MischiefCategory.Combat).Allowed) {
      return false;
    }
    return CyribexMischief.TryUse("com.cyribex.hex", Id(action), Category(action), HexText.Text("debug_" + action));
  }

  private static void Capture() {
    actor = Player.m_localPlayer;
    net = ZNet.instance;
    generation = Cyribex.Crucible.Plugin.Session.Generation;
  }

  /// <summary>
  /// Only six actions are accepted; "teleport" and "view" return help here because they are handled
  /// by the map patch and View.
  /// </summary>
  internal static string Execute(string action, bool confirm = false, float radius = 0f) {
    switch (action) {
    case "fly":
    case "build":
    case "kill":
    case "drops":
    case "tame":
    case "event":
      break;
    default:
      return HexText.Text("debug_help");
    }
    if (!Tools) {
      return HexText.Text("debug_unavailable");
    }
    if (!Permit(action)) {
      return HexText.Text("actions_denied");
    }

    var current = ZNet.instance;
    if (current == null) {
      return HexText.Text("debug_unavailable");
    }
    // A capture from another player, ZNet instance or session is reset, which restores its build
    // and view state first.
    if (actor != null &&
        (actor != Player.m_localPlayer || net != current ||
         generation != Cyribex.Crucible.Plugin.Session.Generation)) {
      Reset();
    }

    if (action == "build" && TimberInstalled) {
      return HexText.Text("debug_timbers_owner");
    }
    if (action == "fly") {
      // Flips the stored preference, so false becomes true, and reports denial if SetPreference
      // refuses.
      var fly = Plugin.Settings.PreferenceEntries()["fly"];
      if (!Plugin.Settings.SetPreference("fly", !(bool)fly.BoxedValue)) {
        return HexText.Text("actions_denied");
      }
      return HexText.Text("debug_applied");
    }
    if (action is "kill" or "drops" or "tame" or "event") {
      // Destructive actions need explicit confirmation; events skip the radius check.
      if (!confirm) {
        return HexText.Text("debug_confirm_required");
      }
      if (action == "event") {
        return HexRemoteDebug.RequestEvent();
      }
      if (!HexOwnerData.ValidRadius(radius)) {
        return HexText.Text("debug_radius_invalid");
      }
      return HexRemoteDebug.Request(
        action == "kill" ? HexOwnerAction.Kill :
        action == "drops" ? HexOwnerAction.Drops : HexOwnerAction.Tame, radius);
    }
    // Only build reaches this point; on a client it returns the owner text and changes no native
    // state.
    if (!current.IsServer()) {
      return action switch {
        "build" => HexText.Text("debug_timbers_owner"),
        _ => HexText.Text("debug_help"),
      };
    }

    if (action == "build") {
      var player = Player.m_localPlayer;
      if (actor != null && actor != player) {
        Reset();
      }
      // If something else changed the flag since Hex applied it, ownership is dropped and the
      // current value becomes the new baseline.
      if (ownsBuild && player.m_noPlacementCost != appliedBuild) {
        ownsBuild = false;
      }
      if (!ownsBuild) {
        Capture();
        savedBuild = player.m_noPlacementCost;
      }
      // First press with the flag false: savedBuild=false, appliedBuild=true; the second press
      // still owns it, keeps savedBuild=false and applies false.
      appliedBuild = !player.m_noPlacementCost;
      ownsBuild = true;
      try {
        player.SetNoPlacementCost(appliedBuild);
      } catch {
        // On native failure the flag is released so Hex does not claim a value it never set.
        ReleaseBuild();
        return HexText.Text("debug_native_unavailable");
      }
      return HexText.Text("debug_applied");
    }
    return HexText.Text("debug_help");
  }

  internal static void Tick() {
    if (actor != null &&
        (actor != Player.m_localPlayer || net != ZNet.instance ||
         generation != Cyribex.Crucible.Plugin.Session.Generation)) {
      Reset();
    }
    // Ownership is given up when the live flag no longer equals appliedBuild, so ReleaseBuild will
    // not overwrite another change.
    if (ownsBuild && actor != null && actor.m_noPlacementCost != appliedBuild) {
      ownsBuild = false;
    }
    // Build mode is released once tools, the server role or world permission lapse, or
    // TimberInstalled becomes true.
    if (ownsBuild &&
        (!Tools || TimberInstalled || ZNet.instance == null ||
         !ZNet.instance.IsServer() ||
         !CyribexMischief.Decide("com.cyribex.hex", MischiefCategory.World).Allowed)) {
      ReleaseBuild();
    }
    if (!Mode || !Tools) {
      ReleaseView();
    }
    if (!Mode || !Tools || !CyribexInput.Allows(InputContext.Gameplay)) {
      return;
    }
    if (NativeDebug) {
      ReleaseView();
      return;
    }
    // While Shift+C is held and the console is hidden, the view consumes the frame and the other
    // hotkeys are ignored.
    if (ZInput.GetKey(KeyCode.LeftShift, true) && ZInput.GetKey(KeyCode.C, true) && !Console.IsVisible()) {
      View(ZInput.GetMouseDelta());
      return;
    }
    // Clearing viewing makes the next Shift+C hold ask Permit again.
    viewing = false;

    if (ZInput.GetKeyDown(KeyCode.Z, true)) {
      Show(Execute("fly"));
    } else if (ZInput.GetKeyDown(KeyCode.B, true)) {
      Show(Execute("build"));
    } else if (ZInput.GetKeyDown(KeyCode.K, true)) {
      // K and L go through HexWindow.DebugAction instead of calling Execute directly.
      Show(HexWindow.DebugAction("kill"));
    } else if (ZInput.GetKeyDown(KeyCode.L, true)) {
      Show(HexWindow.DebugAction("drops"));
    }
  }

  /// <summary>
  /// Permit runs once per hold; vertical mouse movement adjusts the presented day fraction and
  /// horizontal movement adjusts the field of view.
  /// </summary>
  private static void View(Vector2 delta) {
    if (!viewing) {
      viewing = true;
      viewAllowed = Permit("view");
    }

    var environment = EnvMan.instance;
    var camera = GameCamera.instance;
    if (!viewAllowed || environment == null || camera == null) {
      return;
    }

    HexLocalTime.ViewFraction = HexDebugView.Day(HexLocalTime.Presented(environment.m_smoothDayFraction), delta.y);
    // The baseline is re-saved when the camera instance changes or its field of view no longer
    // equals what was applied.
    if (camera != viewCamera || camera.m_fov != appliedFov) {
      viewCamera = camera;
      savedFov = camera.m_fov;
    }
    appliedFov = camera.m_fov = HexDebugView.Fov(camera.m_fov, delta.x);
  }

  private static void ReleaseView() {
    viewing = false;
    HexLocalTime.ViewFraction = -1;
    // The saved field of view is restored only if the camera still shows the value Hex applied.
    if (viewCamera != null && savedFov > 0f && viewCamera.m_fov == appliedFov) {
      viewCamera.m_fov = savedFov;
    }
    viewCamera = null;
    savedFov = appliedFov = -1f;
  }

  private static void Show(string text) {
    // Empty text and a missing HUD produce no message.
    if (text.Length > 0 && MessageHud.instance is { } hud) {
      hud.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }
  }

  /// <summary>
  /// ownsBuild is cleared before restoring so release happens once even when SetNoPlacementCost
  /// throws, and no retry follows.
  /// </summary>
  private static void ReleaseBuild() {
    var saved = actor;
    var owns = ownsBuild;
    ownsBuild = false;
    if (owns && saved != null && saved.m_nview is { } view && view.IsValid() &&
        view.IsOwner() && saved.m_noPlacementCost == appliedBuild) {
      try {
        saved.SetNoPlacementCost(savedBuild);
      } catch {
        UnityEngine.Debug.LogWarning("Hex native build-mode restoration failed; no retry was queued.");
      }
    }
  }

  internal static void Reset() {
    try {
      ReleaseBuild();
      ReleaseView();
    } finally {
      actor = null;
      net = null;
      generation = -1;
    }
  }

  [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapMiddleClick))]
  private static class MapTeleport {
    /// <summary>
    /// Runs after the native middle-click and teleports to the clicked world point only with debug
    /// mode on, left Ctrl held, native debug off and permission granted.
    /// </summary>
    private static void Postfix(Minimap __instance) {
      if (!Mode || !ZInput.GetKey(KeyCode.LeftControl, true) || NativeDebug || !Permit("teleport")) {
        return;
      }
      __instance.DebugTeleport(__instance.ScreenToWorldPoint(ZInput.pointerPosition));
    }
  }
}
