/*
 * Keeps named preference presets in a JSON file under the config folder and mirrors it in memory
 * as the last text read or written (disk) plus its parsed document. Initialize loads the file and
 * registers read, validate and write callbacks with a shared data-file registry. Every change goes
 * through Write, which refuses to replace the file unless the disk text still equals an expected
 * snapshot. Execute handles reload, list, save, load and delete commands. Tick applies the
 * selected preset once per character per session when restore-on-join is enabled. The import
 * methods build, back up and write an extra preset against that same expected text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Hex.Runtime.Native
{
    internal static class HexPresets
    {
        private static IDisposable? lease;
        private static ManualLogSource? log;
        private static string path = "";
        /// <summary>
        /// Last file text accepted by Reload or Write; command writes pass it as the expected
        /// value, so any edit made outside since then makes them fail.
        /// </summary>
        private static string disk = "";
        private static HexPresetDocument document = new();
        /// <summary>
        /// Cleared when a reload fails; Execute then refuses every command except reload, and Tick
        /// stops restoring.
        /// </summary>
        private static bool readable = false;
        private static long generation = -1;
        /// <summary>
        /// Player ID already restored in the current session generation; 0 means none yet.
        /// </summary>
        private static long restoredCharacter;
        /// <summary>
        /// Sorted case-insensitively and copied to an array on every access.
        /// </summary>
        internal static IReadOnlyList<string> Names => document.Presets.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
        internal static string Selected => document.Selected;

        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            path = Path.Combine(Paths.ConfigPath, "Cyribex", "hex", "presets.json");
            Reload();
            // The registration lease is disposed in Shutdown, which also resets every other field.
            lease = CyribexDataFiles.Register(new DataFileRegistration("com.cyribex.hex", "Hex presets", path,
                ReadDisk, Validate, (expected, proposed) => Write(expected, proposed)));
        }

        internal static void Shutdown()
        {
            lease?.Dispose(); lease = null; log = null; path = disk = ""; document = new(); readable = false;
            generation = -1; restoredCharacter = 0;
        }

        private static string ReadDisk()
        {
            if (!File.Exists(path)) return "";
            // The limit is 512 × 1024 = 524288 bytes; the exception is caught by Reload and
            // Validate and reported as unreadable.
            if (new FileInfo(path).Length > 512 * 1024) throw new FormatException("Preset file exceeds its size limit.");
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>
        /// Preference values are checked through the settings object; while Settings is null, every
        /// value fails validation.
        /// </summary>
        private static HexPresetDocument Read(string text) => HexPresetJson.Read(text, (key, value) => Plugin.Settings?.ValidPreference(key, value) == true);
        private static IReadOnlyList<string> Validate(string text) { try { Read(text); return []; } catch { return [HexText.Text("preset_invalid")]; } }

        /// <summary>
        /// Parses before assigning, so a failure keeps the previous disk text and document and only
        /// clears readable.
        /// </summary>
        private static bool Reload()
        {
            try
            {
                string text = ReadDisk();
                HexPresetDocument value = Read(text);
                disk = text; document = value; readable = true; return true;
            }
            catch
            {
                readable = false;
                log?.LogWarning("Hex preset file could not be read; existing file preserved.");
                return false;
            }
        }

        private static bool Write(string expected, string proposed, bool importOnly = false)
        {
            // importOnly lets an import write while the plugin is not Active; the other guards
            // still apply.
            if (!Plugin.Ready || ((!Plugin.Active && !importOnly)) || Plugin.Settings == null || path.Length == 0) return false;
            string? temporary = null;
            try
            {
                // Parsing first rejects invalid text before anything on disk is touched.
                HexPresetDocument value = Read(proposed);
                // The comparison runs both before and after staging the temporary file, so a
                // change made while writing still aborts; the finally block removes the leftover
                // file.
                if (ReadDisk() != expected) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                temporary = path + ".write-" + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporary, proposed, new UTF8Encoding(false));
                if (ReadDisk() != expected) return false;
                // File.Replace keeps the replaced file as a single .bak that each write
                // overwrites.
                if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true);
                else File.Move(temporary, path);
                disk = proposed; document = value; readable = true; return true;
            }
            catch { return false; }
            finally { if (temporary != null && File.Exists(temporary)) { try { File.Delete(temporary); } catch { } } }
        }

        internal static string ImportDisk()
        {
            if (!Plugin.Ready || path.Length == 0 || !Reload()) throw new InvalidOperationException("Hex presets unavailable.");
            return disk;
        }

        internal static string ImportProposal(string expected, IReadOnlyDictionary<string, object?> values)
        {
            HexPresetDocument value = Read(expected);
            // Imports always use this fixed name, so a second import fails until the earlier one
            // is renamed or removed.
            if (value.Presets.ContainsKey("Imported VAT")) throw new InvalidOperationException("Rename or remove the existing Imported VAT preset before importing again.");
            if (value.Presets.Count >= HexPresetJson.MaximumPresets) throw new InvalidOperationException("Hex preset limit reached.");
            foreach (KeyValuePair<string, object?> pair in values)
                if (Plugin.Settings?.ValidPreference(pair.Key, pair.Value) != true) throw new FormatException("Invalid imported preset preference.");
            // The imported preferences are copied into a dictionary with ordinal keys before the
            // document is serialized.
            value.Presets.Add("Imported VAT", values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal));
            return HexPresetJson.Write(value);
        }

        internal static void ImportBackup(string expected)
        {
            if (ImportDisk() != expected) throw new InvalidOperationException("Hex presets changed; preview again.");
            // A fresh GUID in the name plus overwrite=false keeps every earlier import backup.
            if (File.Exists(path)) File.Copy(path, path + ".import-" + Guid.NewGuid().ToString("N") + ".bak", false);
        }

        internal static void ImportWrite(string expected, string proposed)
        {
            if (!Write(expected, proposed, true)) throw new IOException("Hex preset import failed; existing file preserved.");
        }

        /// <summary>
        /// Marks the current generation and player as already restored, so Tick will not later
        /// replace a preset loaded by hand.
        /// </summary>
        internal static void CancelJoinRestore()
        {
            generation = Cyribex.Crucible.Plugin.Session.Generation;
            restoredCharacter = Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetPlayerID();
        }

        internal static void Tick()
        {
            Player? player = Player.m_localPlayer;
            HexConfig? settings = Plugin.Settings;
            SessionSnapshot session = Cyribex.Crucible.Plugin.Session;
            // A new session generation clears restoredCharacter, which lets the next ready player
            // get a restore.
            if (generation != session.Generation) { generation = session.Generation; restoredCharacter = 0; }
            if (!readable || settings == null || !settings.RestorePresetOnJoin.Value || !Plugin.Active || !settings.Enabled.Value
                || !session.AuthorityReady || !HexMovement.Owned(player)
                || !CyribexAuthority.ProductActive("com.cyribex.hex", out _)
                || player!.GetPlayerID() == 0 || restoredCharacter == player.GetPlayerID()) return;
            // Recorded before applying, so a failing apply is not retried on every tick.
            restoredCharacter = player.GetPlayerID();
            // An empty selection or a selected name with no stored preset ends here; the character
            // stays marked as restored.
            if (document.Selected == "" || !document.Presets.TryGetValue(document.Selected, out Dictionary<string, object?>? values)) return;
            try { settings.ApplyPreferences(values); }
            catch { log?.LogWarning("Hex preset preferences may be partially applied; configuration save failed."); }
        }

        internal static string Execute(string[] args)
        {
            if (!Plugin.Ready || !Plugin.Active || Plugin.Settings == null) return HexText.Text("preset_unavailable");
            if (args.Length < 2) return HexText.Text("preset_help");
            string verb = args[1].ToLowerInvariant();
            // Reload is checked before the readable guard, so a broken file can be retried once it
            // is corrected.
            if (verb == "reload" && args.Length == 2) return Reload() ? HexText.Text("preset_reloaded") : HexText.Text("preset_invalid");
            if (!readable) return HexText.Text("preset_invalid");
            if (verb == "list" && args.Length == 2) return document.Presets.Count == 0 ? HexText.Text("preset_empty")
                : string.Join("\n", document.Presets.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .Select(name => HexText.Format("preset_row", name, name.Equals(document.Selected, StringComparison.OrdinalIgnoreCase) ? "*" : "")));
            if (args.Length < 3 || verb is not ("save" or "load" or "delete")) return HexText.Text("preset_help");
            // Remaining arguments are joined with single spaces, e.g. "preset save my build" gives
            // the name "my build".
            string name = string.Join(" ", args.Skip(2));
            if (!HexPresetJson.NameValid(name)) return HexText.Text("preset_name_invalid");
            // Changes go to a copy, so a failed write leaves the in-memory document unchanged.
            HexPresetDocument proposed = document.Copy();
            if (verb == "save")
            {
                // Overwriting an existing name is allowed even at the limit; only adding a new
                // name is blocked.
                if (Plugin.Settings == null || (!proposed.Presets.ContainsKey(name) && proposed.Presets.Count >= HexPresetJson.MaximumPresets)) return HexText.Text("preset_limit");
                proposed.Presets[name] = Plugin.Settings.Snapshot(); proposed.Selected = name;
            }
            else
            {
                if (!proposed.Presets.ContainsKey(name)) return HexText.Text("preset_missing");
                if (verb == "load") proposed.Selected = name;
                else { proposed.Presets.Remove(name); if (proposed.Selected.Equals(name, StringComparison.OrdinalIgnoreCase)) proposed.Selected = ""; }
            }
            // On success Write replaces document with the parsed proposal, so the load step below
            // reads the newly written data.
            if (!Write(disk, HexPresetJson.Write(proposed))) return HexText.Text("preset_write_failed");
            if (verb == "load")
            {
                // Blocks a later join restore from overriding the preset just loaded.
                CancelJoinRestore();
                try { Plugin.Settings.ApplyPreferences(document.Presets[name]); }
                catch { return HexText.Text("preset_apply_failed"); }
                return HexText.Text("preset_loaded");
            }
            return HexText.Text(verb == "save" ? "preset_saved" : "preset_deleted");
        }
    }
}
