/*
 * Imports settings from other tools' BepInEx config files into this plugin's config, or into the
 * guard plugin's config, through a preview-then-apply flow. The constructor registers one
 * conversion per source kind. Each preview reads and hashes the source, maps its rows to target
 * entries, and records the source hash, the target fingerprint and the session generation. Apply
 * repeats Admission, which refuses the preview if any of those three changed, if it has errors, or
 * if an entry's metadata does not permit a user amendment. Every target step repeats Admission,
 * and all work must happen on the constructing thread and before Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Hex.Runtime.Native;

namespace ZalraRia.Hex.Runtime;

internal sealed class HexImport : IDisposable
{
    /// <summary>
    /// These are the source kinds Preview accepts. as and as-guard read the same source file, while
    /// vat and vat-preset each read their own file.
    /// </summary>
    private static readonly string[] kinds = { "vat", "as", "as-guard", "vat-preset" };
    /// <summary>
    /// thread records the constructing thread so that Check can reject calls from any other thread.
    /// disposed makes the availability callbacks report false and makes Check throw.
    /// </summary>
    private readonly ConfigFile config; private readonly List<IDisposable> registrations = new(); private readonly int thread = Thread.CurrentThread.ManagedThreadId; private bool disposed;
    internal HexImport(ConfigFile config)
    {
        this.config = config;
        // One registration is made per kind. Its availability callback needs the source file to
        // exist and UI to be allowed. Its apply callback refuses unless a backup is requested and
        // the value is a PreviewDocument. If any registration throws, the ones already added are
        // disposed and the exception is rethrown.
        try { foreach (var kind in kinds) { registrations.Add(CyribexConversion.Register(new ConversionRegistration("hex." + kind, "com.cyribex.hex", kind.StartsWith("vat", StringComparison.Ordinal) ? "com.icecub.valheimadmintool" : "liveriadevs.valheim.achievementsync", kind.StartsWith("vat", StringComparison.Ordinal) ? "Valheim_Admin_Tool" : "AchievementSync" + (kind == "as-guard" ? " (Crucible guard)" : " (Hex preferences)"), () => !disposed && File.Exists(SourcePath(kind)) && CyribexHeadless.AllowsUi, () => Preview(kind), (value, resolutions, backup) => { if (!backup) throw new InvalidOperationException(HexText.Text("import_backup_required")); return Apply(value as PreviewDocument ?? throw new ArgumentException("Wrong Hex import preview."), resolutions); }))); } }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Calling this more than once does nothing extra: later calls return early, so each
    /// registration is disposed once.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; foreach (var registration in registrations) registration.Dispose(); registrations.Clear(); }
    /// <summary>
    /// This guard runs before every preview and admission. It throws if the object is disposed, if
    /// the plugin is not ready, or if it is called from a thread other than the constructing one.
    /// </summary>
    private void Check() { if (disposed || !Plugin.Ready || thread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException(HexText.Text("import_unavailable")); }
    /// <summary>
    /// vat and vat-preset have their own files. Every other id, including as and as-guard, falls
    /// through to the shared file.
    /// </summary>
    private static string SourcePath(string id) => Path.Combine(Paths.ConfigPath, id == "vat" ? "com.icecub.valheimadmintool.cfg" : id == "vat-preset" ? "com.icecub.valheimadmintool.cheats.cfg" : "liveriadevs.valheim.achievementsync.cfg");
    /// <summary>
    /// Hashes the raw bytes first, then rewinds and decodes them as strict UTF-8 with BOM
    /// detection, so invalid byte sequences throw. Files over 1 MiB are refused before hashing. The
    /// hash is uppercase hex with the dashes removed.
    /// </summary>
    private static string Read(string path, out string hash) { using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); if (file.Length > 1048576) throw new IOException("Reference config exceeds 1 MiB."); using var sha = SHA256.Create(); hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""); file.Position = 0; using var reader = new StreamReader(file, new UTF8Encoding(false, true), true); return reader.ReadToEnd(); }
    /// <summary>
    /// Produces the same uppercase hex format as Read, but over the UTF-8 bytes of a string.
    /// </summary>
    private static string Hash(string text) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", ""); }
    private ConfigFile Owner(string id)
    {
        // Only as-guard writes to another plugin's config. Every other kind targets this plugin's
        // own file.
        if (id != "as-guard") return config;
        // The guard target can be used only when that plugin is loaded and has both the
        // SyncPastStats and ResyncKey entries. Otherwise the import is refused.
        if (!Chainloader.PluginInfos.TryGetValue("com.cyribex.crucible", out var info) || info.Instance == null || !info.Instance.Config.TryGetEntry("Achievements", "SyncPastStats", out ConfigEntry<bool> _) || !info.Instance.Config.TryGetEntry("Achievements", "ResyncKey", out ConfigEntry<KeyboardShortcut> _)) throw new InvalidOperationException(HexText.Text("import_guard_unavailable"));
        return info.Instance.Config;
    }
    private static string EntryId(ConfigEntryBase entry) => entry.Definition.Section + "." + entry.Definition.Key;
    /// <summary>
    /// Single throws unless exactly one key matches Section.Key, so a missing or duplicated target
    /// fails instead of guessing.
    /// </summary>
    private static ConfigEntryBase Entry(ConfigFile owner, string target) => owner[owner.Keys.Single(key => key.Section + "." + key.Key == target)];
    private ConfigEntryBase MappedEntry(string id, string logical)
    {
        // For as-guard, logical names are Section.Key pairs in the guard config. The other kinds
        // use menu, action:NAME or hotkey:NAME, where the 7-character prefix is stripped; for
        // example, action:heal looks up heal.
        if (id == "as-guard") return Entry(Owner(id), logical);
        if (logical == "menu") return Plugin.Settings.MenuKey;
        if (logical.StartsWith("action:", StringComparison.Ordinal)) return Plugin.Settings.ActionHotkeys[logical.Substring(7)];
        if (logical.StartsWith("hotkey:", StringComparison.Ordinal)) return Plugin.Settings.Hotkey(logical.Substring(7));
        // Any other logical name loses its first 11 characters and is looked up among the
        // preference entries.
        return Plugin.Settings.PreferenceEntries()[logical.Substring(11)];
    }
    /// <summary>
    /// The fingerprint covers both the file on disk (or the word missing) and every in-memory
    /// value, sorted ordinally by section and then key. Either a file edit or an unsaved in-memory
    /// change therefore alters the hash.
    /// </summary>
    private static string ConfigHash(ConfigFile owner) => Hash((File.Exists(owner.ConfigFilePath) ? Read(owner.ConfigFilePath, out _) : "missing") + "\n" + string.Join("\n", owner.Keys.OrderBy(key => key.Section, StringComparer.Ordinal).ThenBy(key => key.Key, StringComparer.Ordinal).Select(key => key.Section + "." + key.Key + "=" + TomlTypeConverter.ConvertToString(owner[key].BoxedValue, owner[key].SettingType))));
    /// <summary>
    /// Presets are fingerprinted from HexPresets.ImportDisk instead of from a config file.
    /// </summary>
    private string TargetHash(string id) => id == "vat-preset" ? Hash(HexPresets.ImportDisk()) : ConfigHash(Owner(id));
    internal PreviewDocument Preview(string id)
    {
        Check(); if (!kinds.Contains(id)) throw new ArgumentException("Unknown Hex source import.");
        // Each parsed row key carries a 7-character prefix, which is stripped before mapping. The
        // rule keeps the full key as its source id.
        var source = Read(SourcePath(id), out var hash); var rows = CfgText.Read(source, "source"); var rules = new List<ConversionRule>(); var selected = new List<KeyValuePair<string, string>>(); var notes = new List<string>(); var errors = new List<string>();
        if (id == "vat-preset") notes.Add(HexText.Text("import_preset_note"));
        // A non-blank source that parses to no rows and does not begin with a comment is reported
        // as an unknown format. A blank or comment-only file just gives an empty plan.
        if (rows.Count == 0 && source.Any(character => !char.IsWhiteSpace(character)) && !source.TrimStart().StartsWith("#", StringComparison.Ordinal)) errors.Add(HexText.Text("import_format_unknown"));
        foreach (var row in rows)
        {
            var key = row.Key.Substring(7); var target = id == "vat-preset" ? HexSourceImport.PresetKey(key) : HexSourceImport.Target(id, key);
            // Unmapped keys are skipped with a note, which names a referral when
            // HexSourceImport.Referral returns one.
            if (target is null) { var referral = HexSourceImport.Referral(key); notes.Add(referral == null ? HexText.Format("import_unknown", key) : HexText.Format("import_owner", key, referral)); continue; }
            var entry = id == "vat-preset" ? Plugin.Settings.PreferenceEntries()[target] : MappedEntry(id, target);
            // An empty shortcut value is skipped as unassigned and never clears the current
            // binding.
            if (entry.SettingType == typeof(KeyboardShortcut) && string.IsNullOrWhiteSpace(row.Value)) { notes.Add(HexText.Format("import_unassigned", key)); continue; }
            var targetId = id == "vat-preset" ? target : EntryId(entry); var type = entry.SettingType == typeof(KeyboardShortcut) ? nameof(KeyboardShortcut) : entry.SettingType.Name;
            // Only an AcceptableValueRange<int> produces a range text, such as From 1 to 10. The
            // final argument is true for shortcut entries. For presets, the target id is the
            // preference name, not Section.Key.
            var range = entry.Description.AcceptableValues as AcceptableValueRange<int>; rules.Add(new ConversionRule(row.Key, targetId, type, range == null ? "" : "From " + range.MinValue + " to " + range.MaxValue, false, entry.SettingType == typeof(KeyboardShortcut))); selected.Add(row);
        }
        // Only rows that reached a rule are previewed, so skipped rows never enter the plan.
        var converter = new ConfigConverter(new ConversionMapping(1, id, 0, rules)); var plan = converter.Preview(selected);
        // For config targets, the first planned value for each target id is checked against
        // existing hotkeys. A clash is only a note here, but CheckedTarget refuses it when
        // applying.
        if (id != "vat-preset") foreach (var collision in Collisions(Owner(id), plan.Values.GroupBy(item => item.TargetId, StringComparer.Ordinal).ToDictionary(group => group.Key, group => (object)group.First().Value))) notes.Add(HexText.Format("import_collision", collision));
        // Notes are de-duplicated. The hashes and session generation captured here are the values
        // Admission compares later.
        return new PreviewDocument(this, id, converter, plan, notes.Distinct().ToArray(), errors, hash, TargetHash(id), ZalraRia.Cyribex.Crucible.Plugin.Session.Generation);
    }
    private void Admission(PreviewDocument preview)
    {
        // Refuses previews made by a different HexImport instance, then hashes the source file
        // again.
        Check(); if (!ReferenceEquals(preview.Owner, this)) throw new ArgumentException("Preview belongs to another Hex import."); Read(SourcePath(preview.Id), out var sourceHash);
        // A change to the source bytes, the target fingerprint or the session generation since the
        // preview makes the preview stale.
        if (sourceHash != preview.SourceSha256 || preview.TargetSha256 != TargetHash(preview.Id) || preview.Generation != ZalraRia.Cyribex.Crucible.Plugin.Session.Generation) throw new InvalidOperationException(HexText.Text("import_stale"));
        if (preview.Errors.Count != 0) throw new InvalidOperationException(HexText.Text("import_invalid"));
        // Presets skip the per-entry metadata check.
        if (preview.Id == "vat-preset") return;
        var product = preview.Id == "as-guard" ? "com.cyribex.crucible" : "com.cyribex.hex";
        foreach (var value in preview.Plan.Values)
        {
            ConfigEntryMetadata metadata = default;
            // Each target entry must belong to the expected product and have InstanceUser scope.
            // Its decision must be allowed and must not need a server amendment.
            if (!CyribexConfig.TryGetMetadata(Entry(Owner(preview.Id), value.TargetId), ref metadata) || metadata.ProductId != product || metadata.Scope != ConfigScope.InstanceUser || !metadata.Decision.Allowed || metadata.Decision.RequiresServerAmendment) throw new InvalidOperationException(HexText.Text("import_unavailable"));
        }
    }
    private object Apply(PreviewDocument preview, IReadOnlyDictionary<string, string> resolutions)
    {
        // Admission runs here, again inside the batch callback, and in every target step, so a
        // change between any of those points is caught.
        Admission(preview);
        // An empty plan returns a message without touching any target.
        if (preview.Plan.Values.Count == 0) return HexText.Text("import_no_changes");
        var choices = resolutions.Where(pair => !pair.Key.StartsWith("binding:", StringComparison.Ordinal)).ToDictionary(pair => pair.Key, pair => pair.Value);
        // Resolutions whose key starts with binding: lose that 8-character prefix and go to
        // bindings; for example, binding:Menu.Key becomes Menu.Key. All other resolutions are
        // choices.
        var bindings = resolutions.Where(pair => pair.Key.StartsWith("binding:", StringComparison.Ordinal)).Select(pair => new KeyValuePair<string, string>(pair.Key.Substring(8), pair.Value)).ToDictionary(item => item.Key, item => item.Value);
        if (preview.Id == "vat-preset")
        {
            // Presets are written through PresetTarget with no bindings and outside AmendBatch.
            var preset = preview.Converter.Apply(preview.Plan, new PresetTarget(this, preview), choices, null);
            return HexText.Format("import_applied", preset.Written);
        }
        // result is assigned only inside the batch callback and stays null if that callback does
        // not run.
        ConversionResult result = null!;
        // The distinct set of target entries goes to AmendBatch together with a callback that
        // repeats Admission and then applies the conversion.
        var applied = CyribexConfig.AmendBatch(preview.Id == "as-guard" ? "com.cyribex.crucible" : "com.cyribex.hex", preview.Plan.Values.Select(value => Entry(Owner(preview.Id), value.TargetId)).Distinct().ToArray(), () => { Admission(preview); result = preview.Converter.Apply(preview.Plan, new CheckedTarget(this, preview), choices, bindings); }, null).Applied;
        // Fails if the batch reports that it was not applied or the callback never set result.
        if (!applied || result == null) throw new InvalidOperationException(HexText.Text("import_unavailable"));
        return HexText.Format("import_applied", result.Written);
    }
    private IEnumerable<string> Collisions(ConfigFile owner, IReadOnlyDictionary<string, object> values)
    {
        // Clashes are searched in this plugin's config and, when the guard plugin is loaded, in
        // its config too. Distinct drops a duplicate if both are the same instance.
        var owners = new List<ConfigFile> { config }; if (Chainloader.PluginInfos.TryGetValue("com.cyribex.crucible", out var info) && info.Instance != null) owners.Add(info.Instance.Config);
        foreach (var pair in values)
        {
            // Only shortcut targets are compared. A value that parses to no chord is skipped.
            if (Entry(owner, pair.Key).SettingType != typeof(KeyboardShortcut)) continue;
            var chord = HotkeyChord.Parse(Convert.ToString(pair.Value, CultureInfo.InvariantCulture)); if (chord.IsNone) continue;
            // Entries in the target config that are themselves part of this import are excluded,
            // so swapping keys within one import is not a clash. Each other shortcut with an equal
            // chord yields a "target / existing" pair, produced lazily.
            foreach (var other in owners.Distinct()) foreach (var definition in other.Keys) { var entry = other[definition]; if (entry.SettingType != typeof(KeyboardShortcut) || ReferenceEquals(other, owner) && values.ContainsKey(EntryId(entry))) continue; if (chord == CyribexInput.Chord((KeyboardShortcut)entry.BoxedValue)) yield return pair.Key + " / " + EntryId(entry); }
        }
    }

    /// <summary>
    /// Wraps the config target so that every step repeats Admission. Validate adds range and hotkey
    /// checks on top of the inner target's own validation.
    /// </summary>
    private sealed class CheckedTarget : IValidatedConversionTarget
    {
        private readonly HexImport owner; private readonly PreviewDocument preview; private readonly IConversionTarget target;
        internal CheckedTarget(HexImport owner, PreviewDocument preview) { this.owner = owner; this.preview = preview; target = CyribexConversion.Target(owner.Owner(preview.Id)); }
        public int SchemaVersion => target.SchemaVersion;
        public void Validate(IReadOnlyDictionary<string, object> values)
        {
            owner.Admission(preview); ((IValidatedConversionTarget)target).Validate(values);
            foreach (var pair in values)
            {
                var entry = Entry(owner.Owner(preview.Id), pair.Key);
                // A value already of the setting type is used as it is. Any other value is
                // converted from its invariant-culture string, so a value the converter cannot
                // read throws here.
                object parsed = entry.SettingType.IsInstanceOfType(pair.Value) ? pair.Value : TomlTypeConverter.ConvertToValue(Convert.ToString(pair.Value, CultureInfo.InvariantCulture), entry.SettingType);
                // If the entry has an acceptable-values constraint, that constraint must accept
                // the parsed value.
                if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(parsed)) throw new ArgumentException(HexText.Text("import_invalid"));
            }
            // Preview only notes collisions, but any collision here stops the write.
            if (owner.Collisions(owner.Owner(preview.Id), values).Any()) throw new InvalidOperationException(HexText.Text("import_collision_refused"));
        }
        public void Backup() { owner.Admission(preview); target.Backup(); }
        public void WriteAtomic(IReadOnlyDictionary<string, object> values) { owner.Admission(preview); target.WriteAtomic(values); }
    }

    /// <summary>
    /// The preset target stores the presets on disk as expected when it is built. Validate builds
    /// the proposal from that snapshot and WriteAtomic writes it, so Validate must run first.
    /// </summary>
    private sealed class PresetTarget : IValidatedConversionTarget
    {
        private readonly HexImport owner; private readonly PreviewDocument preview; private readonly string expected; private string proposal = "";
        internal PresetTarget(HexImport owner, PreviewDocument preview) { this.owner = owner; this.preview = preview; expected = HexPresets.ImportDisk(); }
        /// <summary>
        /// The schema version is fixed at zero for presets.
        /// </summary>
        public int SchemaVersion => 0;
        public void Validate(IReadOnlyDictionary<string, object> values) { owner.Admission(preview); proposal = HexPresets.ImportProposal(expected, values); }
        public void Backup() { owner.Admission(preview); HexPresets.ImportBackup(expected); }
        /// <summary>
        /// An empty proposal means Validate did not run or produced nothing, so the write is
        /// refused.
        /// </summary>
        public void WriteAtomic(IReadOnlyDictionary<string, object> values) { owner.Admission(preview); if (proposal.Length == 0) throw new InvalidOperationException(); HexPresets.ImportWrite(expected, proposal); }
    }

    /// <summary>
    /// Holds one preview as an unchanging snapshot, with everything Admission needs to prove the
    /// preview is still current.
    /// </summary>
    internal sealed class PreviewDocument
    {
        internal PreviewDocument(HexImport owner, string id, ConfigConverter converter, ConversionPreview plan, IReadOnlyList<string> notes, IReadOnlyList<string> errors, string sourceSha256, string targetSha256, long generation)
        { Owner = owner; Id = id; Converter = converter; Plan = plan; Notes = notes; Errors = errors.Concat(plan.Errors).ToArray(); SourceSha256 = sourceSha256; TargetSha256 = targetSha256; Generation = generation; }
        internal HexImport Owner { get; }
        internal string Id { get; }
        internal ConfigConverter Converter { get; }
        public ConversionPreview Plan { get; }
        public IReadOnlyList<string> Notes { get; }
        public IReadOnlyList<string> Errors { get; }
        public string SourceSha256 { get; }
        public string TargetSha256 { get; }
        internal long Generation { get; }
        /// <summary>
        /// The review text lists a header, one "source → target = value" line per planned value,
        /// the notes, errors and binding conflicts, and then both hashes.
        /// </summary>
        public override string ToString() => string.Join("\n", new[] { HexText.Format("import_review", Id) }
            .Concat(Plan.Values.Select(value => value.SourceId + " → " + value.TargetId + " = " + value.Value))
            .Concat(Notes).Concat(Errors.Select(error => HexText.Format("import_error", error))).Concat(Plan.BindingConflicts.Select(conflict => HexText.Format("import_collision", conflict.TargetId)))
            .Concat(new[] { "Source SHA256: " + SourceSha256, "Target SHA256: " + TargetSha256 }));
    }
}
