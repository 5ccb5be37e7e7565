/*
 * BepInEx entry point for Hex. Awake registers the product with Crucible, loads text and settings
 * and sets Ready. Start sets Active, which is false when the admin tool plugin is loaded; when
 * Active, it applies the Harmony patches and initialises the native features. The Update,
 * LateUpdate and FixedUpdate methods drive the per-frame ticks. A failure in Awake or Start, and
 * also OnDestroy, runs Shutdown, which clears both flags and tears everything down. HexActions
 * implements the "hex" console command, which parses subcommands and either dispatches them or
 * runs the heal, rested and boss-power actions itself.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Hex.Runtime
{
    /// <summary>
    /// This version literal appears again in the ProductMetadata built in Awake, so a version
    /// change needs both edited.
    /// </summary>
    [BepInPlugin(Guid, "Hex", "0.1.21")]
    [BepInDependency("com.cyribex.crucible", "0.3.38")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.25")]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.hex";
        private ProductRegistration registration;
        private Harmony harmony;
        private HexImport importer;

        public static bool Ready { get; private set; }
        public static bool Active { get; private set; }
        public static HexConfig Settings { get; private set; }

        /// <summary>
        /// Finds the registration through the BepInEx plugin table so that static feature classes
        /// can reach it. Returns null when the plugin is not in the table or the instance has no
        /// registration.
        /// </summary>
        internal static ProductRegistration Source
        {
            get
            {
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)) return null;
                return (info.Instance as Plugin)?.registration;
            }
        }

        private void Awake()
        {
            try
            {
                // Throwing goes to the catch block, which logs the error and calls Shutdown, so
                // Ready stays false and Start and Update return at once.
                if (!CruciblePlugin.IsReady)
                    throw new InvalidOperationException("Required Crucible is not ready");
                registration = CruciblePlugin.Services.Register(new ProductMetadata(
                    Guid, "Hex", new Version("0.1.21"), new Version(0, 1), new Version(0, 1),
                    MultiplayerPolicy.ClientSide, "Mischief"));
                HexText.Initialize(Info.Metadata, Logger);
                Settings = new HexConfig(Config);
                // Ready is set before the presets and the importer are built. If either of them
                // throws, Shutdown sets Ready back to false.
                Ready = true;
                Native.HexPresets.Initialize(Logger);
                importer = new HexImport(Config);
            }
            catch (Exception error)
            {
                Logger.LogError("Hex initialization refused: " + error);
                Shutdown();
            }
        }

        private void Start()
        {
            if (!Ready) return;
            try
            {
                // With Active false, Ready stays true: Update still runs the ticks above its
                // Active check, but no patches are applied.
                Active = !Chainloader.PluginInfos.ContainsKey("com.icecub.valheimadmintool");
                if (!Active)
                {
                    Logger.LogWarning("Hex steps aside while Valheim_Admin_Tool is installed.");
                    return;
                }
                harmony = new Harmony(Guid);
                // This patches every Harmony class in the assembly, including the tooltip and
                // bounce hooks. UnpatchAll in Shutdown removes them all together.
                harmony.PatchAll(typeof(Plugin).Assembly);
                EdgeWear.Register(registration);
                Native.HexGhost.Initialize(registration, Logger);
                Native.HexSpawnAuthority.Initialize(registration, Logger);
                Native.HexActions.Initialize();
                Native.HexInformation.Initialize();
                Native.HexDebug.Initialize();
                Native.HexRemoteDebug.Initialize(registration, Logger);
                Native.HexMap.Initialize();
                Native.HexPoi.Initialize();
                Native.HexSkills.Initialize();
                Native.HexParty.Initialize(Logger);
                Native.HexSize.Initialize();
                Logger.LogInfo("Hex loaded.");
            }
            catch (Exception error)
            {
                // A failure part-way through can leave some features initialised and some patches
                // applied; Shutdown resets those features and removes the patches.
                Logger.LogError("Hex native hooks refused: " + error);
                Shutdown();
            }
        }

        private void Update()
        {
            // The first group of ticks runs whenever Ready is set, even when Active is false. The
            // group after the Active check runs only once the patches are in place.
            if (!Ready) return;
            HexText.Tick();
            Settings?.Tick();
            HexPauseMenu.Tick();
            Native.HexDebug.Tick();
            Native.HexGrantHint.Tick();
            Native.HexRemoteDebug.Tick();
            Native.HexEsp.Tick();
            if (!Active) return;
            HexWindow.Tick();
            Native.HexPresets.Tick();
            Native.HexPoi.Tick();
            Native.HexSpawn.Tick();
            Native.HexModes.Tick();
            Native.HexGhost.Tick();
            Native.HexDeath.Tick();
            Native.HexMarks.Tick();
            Native.HexBounce.Tick();
            Native.HexParty.Tick();
            Native.HexSize.Tick();
        }

        private void LateUpdate()
        {
            if (Ready) Native.HexSpawnProtection.Tick();
        }

        private void FixedUpdate()
        {
            // Gravity is applied in the physics step, and only when both flags are set.
            if (Ready && Active) Native.HexMovement.ApplyGravity();
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        /// <summary>
        /// Shutdown can be called from either catch block and again from OnDestroy. The importer,
        /// harmony and registration fields are set to null after use, so a second call does not
        /// dispose them again.
        /// </summary>
        private void Shutdown()
        {
            // The flags are cleared first, so later Update, LateUpdate and FixedUpdate calls stop
            // at their checks while and after teardown runs.
            Ready = Active = false;
            importer?.Dispose();
            importer = null;
            HexPauseMenu.Reset();
            HexWindow.Shutdown();
            Native.HexDebug.Reset();
            Native.HexRemoteDebug.Shutdown();
            Native.HexEsp.Reset();
            Native.HexSpawnProtection.Reset();
            Native.HexModes.Restore();
            Native.HexDeath.Reset();
            Native.HexActions.Shutdown();
            Native.HexPresets.Shutdown();
            Native.HexPoi.Reset();
            Native.HexSpawn.Reset();
            Native.HexSpawnAuthority.Shutdown();
            Native.HexMarks.Reset();
            Native.HexLocalTime.Reset();
            Native.HexBounce.Reset();
            Native.HexParty.Shutdown();
            Native.HexSize.Shutdown();
            Native.HexGhost.Shutdown();
            // Removes only the patches made under this Harmony id, which are all the patches from
            // PatchAll in Start.
            harmony?.UnpatchAll(Guid);
            harmony = null;
            Settings = null;
            // After this line, Text and Format return raw keys.
            HexText.Shutdown();
            registration?.Dispose();
            registration = null;
        }
    }
}

namespace ZalraRia.Hex.Runtime.Native
{
    /// <summary>
    /// Parses and runs the "hex" console subcommands. Information, tool and policy subcommands are
    /// passed on before the quick-action checks. Heal, rested and power are gated and then applied
    /// here.
    /// </summary>
    internal static class HexActions
    {
        private static IReadOnlyList<string> powers => HexActionKeys.Powers;
        /// <summary>
        /// Kept so that Shutdown removes the "hex" entry only while it is still this same command
        /// object.
        /// </summary>
        private static global::Terminal.ConsoleCommand command;

        internal static void Initialize()
        {
            CyribexMischief.Cheats.Tag(Plugin.Guid, "Actions.Heal",
                MischiefCategory.Resource);
            CyribexMischief.Cheats.Tag(Plugin.Guid, "Actions.Rested",
                MischiefCategory.Resource);
            CyribexMischief.Cheats.Tag(Plugin.Guid, "Actions.BossPower",
                MischiefCategory.BossPower);
            // When another "hex" command already exists, the tags are still applied but no command
            // is built. The command field stays null, so Shutdown leaves the other command in
            // place.
            if (global::Terminal.commands.ContainsKey("hex")) return;
            command = new global::Terminal.ConsoleCommand("hex", HexText.Text("actions_help"),
                args =>
                {
                    // Skip(1) drops the command word. For "hex debug kill confirm 5", Execute
                    // receives ["debug","kill","confirm","5"].
                    args.Context?.AddString(Execute(
                        args.Args.Skip(1).ToArray()));
                });
        }

        internal static void Shutdown()
        {
            if (command != null &&
                global::Terminal.commands.TryGetValue("hex", out var current) &&
                ReferenceEquals(current, command))
                global::Terminal.commands.Remove("hex");
            command = null;
        }

        internal static string Execute(params string[] args)
        {
            if (args.Length == 0 || args[0].Equals("help", StringComparison.OrdinalIgnoreCase))
                return HexText.Text("actions_help");
            if (args[0].Equals("debug", StringComparison.OrdinalIgnoreCase))
            {
                // Any two-argument "debug <mode>" runs without confirmation and with zero radius.
                if (args.Length == 2) return HexDebug.Execute(args[1].ToLowerInvariant(), false, 0f);
                // A bare "debug" gives an empty mode, which matches none of the checks below and
                // falls through to the help text.
                var mode = args.Length >= 2 ? args[1].ToLowerInvariant() : "";
                if (args.Length == 3 && mode == "event" &&
                    args[2].Equals("confirm", StringComparison.OrdinalIgnoreCase))
                    return HexDebug.Execute("event", true, 0f);
                // The radius is parsed with the invariant culture, so "1.5" works in every locale.
                if (args.Length == 4 &&
                    args[2].Equals("confirm", StringComparison.OrdinalIgnoreCase) &&
                    (mode == "kill" || mode == "drops" || mode == "tame") &&
                    float.TryParse(args[3], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var radius))
                    return HexDebug.Execute(mode, true, radius);
                return HexText.Text("debug_help");
            }
            if (args[0].Equals("spawn", StringComparison.OrdinalIgnoreCase)) return HexSpawn.Execute(args);
            if (args[0].Equals("protection", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length != 1) return HexText.Text("actions_help");
                return HexSpawnProtection.Toggle();
            }
            if (args[0].Equals("seed", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length != 1) return HexText.Text("actions_help");
                return HexInformation.Seed();
            }
            if (args[0].Equals("map", StringComparison.OrdinalIgnoreCase)) return HexMap.Execute(args);
            if (args[0].Equals("poi", StringComparison.OrdinalIgnoreCase))
            {
                // Exactly one of "actual", "estimate" or "clear" is accepted, without case.
                // Anything else, including extra words, returns the poi help.
                if (args.Length == 2 && args[1].Equals("actual", StringComparison.OrdinalIgnoreCase))
                    return HexPoi.Request();
                if (args.Length == 2 && args[1].Equals("estimate", StringComparison.OrdinalIgnoreCase))
                    return HexPoi.RequestEstimate();
                return args.Length == 2 && args[1].Equals("clear", StringComparison.OrdinalIgnoreCase)
                    ? HexPoi.Clear() : HexText.Text("poi_help");
            }
            if (args[0].Equals("skills", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length != 1) return HexText.Text("skills_help");
                return HexSkills.List();
            }
            if (args[0].Equals("skill", StringComparison.OrdinalIgnoreCase))
            {
                // The value is parsed with the invariant culture, like the debug radius. A missing
                // or unparseable value returns the skills help.
                if (args.Length != 3 || !float.TryParse(args[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value)) return HexText.Text("skills_help");
                return HexSkills.Set(args[1], value);
            }
            if (args[0].Equals("preset", StringComparison.OrdinalIgnoreCase))
                return HexPresets.Execute(args);
            // "policy players" joins every word after it with single spaces. Otherwise exactly
            // three arguments are needed, and both words are parsed as enum names without case.
            if (args[0].Equals("policy", StringComparison.OrdinalIgnoreCase))
                return args.Length >= 3 && args[1].Equals("players", StringComparison.OrdinalIgnoreCase) ? HexPolicy.SetPlayers(string.Join(" ", args.Skip(2)))
                    : args.Length == 3 && Enum.TryParse(args[1], true, out MischiefCategory kind) && Enum.TryParse(args[2], true, out MischiefAccess access)
                    ? HexPolicy.SetAccess(kind, access) : HexText.Text("policy_help");
            // Only the heal, rested and power actions, or unknown words, reach this point. They
            // need Ready, Active, the Enabled and QuickActions settings, and HexMovement.Owned for
            // the local player. A null Settings fails the Enabled check.
            var local = Player.m_localPlayer;
            if (!Plugin.Ready || !Plugin.Active || Plugin.Settings?.Enabled.Value != true ||
                !Plugin.Settings.QuickActions.Value ||
                !HexMovement.Owned(local))
                return HexText.Text("actions_unavailable");
            var action = args[0].ToLowerInvariant();
            // An unknown word gets Resource here, but its empty identifier is rejected on the next
            // check.
            var category = action == "power" ? MischiefCategory.BossPower : MischiefCategory.Resource;
            var identifier = action == "heal" ? "Actions.Heal"
                : action == "rested" ? "Actions.Rested"
                : action == "power" ? "Actions.BossPower" : "";
            // "power <name>" needs exactly two arguments; "heal" and "rested" need exactly one.
            if (identifier.Length == 0 || (action == "power" ? args.Length != 2 : args.Length != 1))
                return HexText.Text("actions_help");
            // Permission is checked before anything is applied, so a denial returns with no effect
            // on the player.
            if (!CyribexMischief.TryUse(
                Plugin.Guid, identifier, category, HexText.Text("actions_" + action)))
                return HexText.Text("actions_denied");
            if (action == "heal")
                local.Heal(local.GetMaxHealth(), true);
            else if (action == "rested")
            {
                var effects = local.GetSEMan();
                // Reuses an existing rested effect or adds a new one. In both cases m_time is
                // reset to zero and m_ttl is set to 3600.
                var rested = effects.GetStatusEffect(SEMan.s_statusEffectRested)
                    ?? effects.AddStatusEffect(SEMan.s_statusEffectRested,
                        false, 0, 0f, -1);
                if (rested == null) return HexText.Text("actions_unavailable");
                rested.m_time = 0f;
                rested.m_ttl = 3600f;
            }
            else
            {
                // Names are matched without case against HexActionKeys.Powers, so only listed
                // names resolve. The listed spelling is the one hashed for the lookup.
                var power = powers.FirstOrDefault(
                    name => name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
                if (power == null || ObjectDB.instance == null)
                        return HexText.Text("actions_power_unknown");
                var effect = ObjectDB.instance.GetStatusEffect(
                    power.GetStableHashCode());
                // A null result from AddStatusEffect still counts as success when the player
                // already has the effect.
                if (effect == null || (local.GetSEMan().AddStatusEffect(
                        effect, true, 0, 0f, -1) == null
                    && !local.GetSEMan().HaveStatusEffect(effect.NameHash())))
                    return HexText.Text("actions_unavailable");
            }
            return HexText.Text("actions_done");
        }
    }

}
