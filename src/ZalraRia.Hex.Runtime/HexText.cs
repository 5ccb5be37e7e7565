/*
 * Loads the mod's translations from embedded JSON resources and registers them with the Cyribex
 * translation service. Lookups, per-frame updates and disposal go through that one registration.
 * Centre-screen messages are also routed here, to a Crucible UI notice, the game's centre message
 * or the log. Text and Format return the key itself until Initialize has run and again after
 * Shutdown.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using CrucibleInput = ZalraRia.Cyribex.Crucible.CyribexInput;

namespace ZalraRia.Hex.Runtime
{
    public static class HexText
    {
        private static CyribexTranslations catalog;

        public static void Initialize(BepInPlugin metadata, ManualLogSource log)
        {
            // Entries are keyed by language code, compared without case. Add throws if two
            // supported codes differ only in case.
            var translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var assembly = typeof(HexText).Assembly;
            foreach (var code in CyribexLanguages.Supported)
            {
                using var resource = assembly.GetManifestResourceStream("Hex.localization." + code + ".json");
                // A language with no embedded file is skipped, so a missing file does not stop
                // startup.
                if (resource == null) continue;
                using var reader = new StreamReader(resource);
                translations.Add(code, reader.ReadToEnd());
            }
            catalog = CyribexTranslations.Register(
                metadata,
                new ProductTranslations("hex", translations),
                null,
                log);
        }

        public static string Text(string key)
        {
            // The key itself is shown when there is no catalog or when the catalog returns null.
            // For example, Text("actions_help") then yields "actions_help".
            return catalog?.Text(key) ?? key;
        }

        public static string Format(string key, params object[] arguments)
        {
            return catalog?.Format(key, arguments) ?? key;
        }

        public static void Tick()
        {
            catalog?.Update();
        }

        public static void Shutdown()
        {
            catalog?.Dispose();
            catalog = null;
        }

        public static void Centre(string text, CyribexLog log)
        {
            // A Crucible notice is used when the product registration is active and the UI plugin
            // is running. Otherwise the game's own centre message is shown. When no UI is allowed
            // or no MessageHud exists, the text only reaches the log.
            if (CyribexHeadless.AllowsUi && MessageHud.instance != null)
            {
                var source = Plugin.Source;
                if (source != null && source.IsActive && CrucibleUiPlugin.Active)
                {
                    KitNotices.Show(source, new KitNotice(
                        text,
                        KitNoticeKind.Information,
                        "",
                        0,
                        null,
                        true,
                        false,
                        true));
                    return;
                }
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    text, 0, null, false, true);
                return;
            }
            log.Info(text);
        }
    }
}
