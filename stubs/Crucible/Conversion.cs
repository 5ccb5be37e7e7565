// Stand-in for Crucible (the maker's framework): config conversions (imports from other tools' .cfg files)
// and a small import screen for the host: preview, then apply with a backup.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

public sealed class ConversionRegistration
{
    public ConversionRegistration(string id, string productId, string sourceProductId, string title, Func<bool> available,
        Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, object> apply)
    {
        if (string.IsNullOrWhiteSpace(id) || preview == null || apply == null) throw new ArgumentException("A conversion needs an id, a preview and an apply.");
        Id = id; ProductId = productId; SourceProductId = sourceProductId; Title = title ?? id; Available = available ?? (() => true);
        Preview = preview; Apply = apply;
    }

    public string Id { get; }
    public string ProductId { get; }
    public string SourceProductId { get; }
    public string Title { get; }
    public Func<bool> Available { get; }
    public Func<object> Preview { get; }
    /// <summary>(preview, resolutions, backup) → what the screen shows.</summary>
    public Func<object, IReadOnlyDictionary<string, string>, bool, object> Apply { get; }
}

public interface IConversionTarget
{
    int SchemaVersion { get; }
    void Backup();
    void WriteAtomic(IReadOnlyDictionary<string, object> values);
}

public interface IValidatedConversionTarget : IConversionTarget
{
    void Validate(IReadOnlyDictionary<string, object> values);
}

public static class CyribexConversion
{
    private static readonly Dictionary<string, ConversionRegistration> registrations = new(StringComparer.Ordinal);

    public static IDisposable Register(ConversionRegistration registration)
    {
        if (registration == null) throw new ArgumentNullException(nameof(registration));
        if (!CyribexAuthority.ProductActive(registration.ProductId, out var reason)) throw new InvalidOperationException(CyribexBlockedOptions.Reason(reason));
        if (registrations.ContainsKey(registration.Id)) throw new InvalidOperationException("Conversion " + registration.Id + " is already registered.");
        registrations.Add(registration.Id, registration);
        // Its stored preview goes with it, so a later registration of the id never applies it.
        return new Lease(() => { if (registrations.TryGetValue(registration.Id, out var current) && current == registration) { registrations.Remove(registration.Id); Screen.previews.Remove(registration.Id); } });
    }

    /// <summary>Values keyed "Section.Key" written into a BepInEx config file.</summary>
    public static IConversionTarget Target(ConfigFile file) => new ConfigTarget(file ?? throw new ArgumentNullException(nameof(file)));

    /// <summary>Stand-in only: the import screen as the host drives it (`import KIND [apply]`).</summary>
    public static class Screen
    {
        internal static readonly Dictionary<string, object> previews = new(StringComparer.Ordinal);

        public static IReadOnlyList<string> Offered => registrations.Values.Where(Available).Select(item => item.Id).OrderBy(id => id, StringComparer.Ordinal).ToArray();

        public static string Preview(string id)
        {
            var registration = Find(id);
            if (registration == null) return "No import \"" + id + "\" is offered.";
            try
            {
                var preview = registration.Preview();
                previews[registration.Id] = preview;
                return registration.Title + "\n" + preview;
            }
            catch (Exception error) { previews.Remove(registration.Id); return "Import preview failed: " + error.Message; }
        }

        /// <summary>Applies the last preview of this import (a fresh one when there is none).</summary>
        public static string Apply(string id, bool backup = true)
        {
            var registration = Find(id);
            if (registration == null) return "No import \"" + id + "\" is offered.";
            try
            {
                if (!previews.TryGetValue(registration.Id, out var preview)) preview = registration.Preview();
                var result = registration.Apply(preview, new Dictionary<string, string>(), backup);
                previews.Remove(registration.Id);
                return Convert.ToString(result, CultureInfo.InvariantCulture);
            }
            catch (Exception error) { return "Import refused: " + error.Message; }
        }

        /// <summary>An exact id, or the one offered id ending in "." + id.</summary>
        private static ConversionRegistration Find(string id)
        {
            var offered = registrations.Values.Where(Available).ToArray();
            var matches = offered.Where(item => item.Id == id).ToArray();
            if (matches.Length == 0) matches = offered.Where(item => item.Id.EndsWith("." + id, StringComparison.Ordinal)).ToArray();
            return matches.Length == 1 ? matches[0] : null;
        }

        private static bool Available(ConversionRegistration registration)
        {
            try { return registration.Available(); } catch { return false; }
        }
    }

    private sealed class ConfigTarget : IValidatedConversionTarget
    {
        private readonly ConfigFile file;

        internal ConfigTarget(ConfigFile file) => this.file = file;

        public int SchemaVersion => 0;

        public void Validate(IReadOnlyDictionary<string, object> values)
        {
            foreach (var pair in values) Typed(Find(pair.Key), pair.Value);
        }

        public void Backup()
        {
            if (!File.Exists(file.ConfigFilePath)) file.Save();
            File.Copy(file.ConfigFilePath, file.ConfigFilePath + ".bak", true);
        }

        /// <summary>Converts every value first; sets them all, restoring the old ones on a failure, then saves once.</summary>
        public void WriteAtomic(IReadOnlyDictionary<string, object> values)
        {
            var typed = values.Select(pair => (Entry: Find(pair.Key), Value: (object)null, Raw: pair.Value)).ToArray();
            for (var index = 0; index < typed.Length; index++) typed[index].Value = Typed(typed[index].Entry, typed[index].Raw);
            var old = typed.Select(item => item.Entry.BoxedValue).ToArray();
            CyribexConfig.Write(file, () =>
            {
                try { foreach (var item in typed) item.Entry.BoxedValue = item.Value; }
                catch
                {
                    for (var index = 0; index < typed.Length; index++) typed[index].Entry.BoxedValue = old[index];
                    throw;
                }
            });
        }

        private ConfigEntryBase Find(string id) =>
            file.Keys.Where(key => key.Section + "." + key.Key == id).Select(key => file[key]).SingleOrDefault()
            ?? throw new KeyNotFoundException("No setting " + id + " in " + Path.GetFileName(file.ConfigFilePath) + ".");

        private static object Typed(ConfigEntryBase entry, object value)
        {
            var typed = value != null && entry.SettingType.IsInstanceOfType(value) ? value
                : TomlTypeConverter.ConvertToValue(Convert.ToString(value, CultureInfo.InvariantCulture), entry.SettingType);
            if (entry.Description?.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(typed))
                throw new ArgumentException(entry.Definition.Section + "." + entry.Definition.Key + ": " + value + " is not an acceptable value.");
            return typed;
        }
    }
}

/// <summary>Reads BepInEx .cfg text into rows keyed "prefix.Section.Key".</summary>
public static class CfgText
{
    public static IReadOnlyList<KeyValuePair<string, string>> Read(string text, string prefix)
    {
        var rows = new List<KeyValuePair<string, string>>();
        string section = null;
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
            var split = line.IndexOf('=');
            if (section == null || split <= 0) continue;
            rows.Add(new KeyValuePair<string, string>(prefix + "." + section + "." + line.Substring(0, split).Trim(), line.Substring(split + 1).Trim()));
        }
        return rows;
    }
}

/// <summary>One source row to one target; Type is the target's type name (Boolean, Int32, Single, String, KeyboardShortcut, ...).</summary>
public sealed class ConversionRule
{
    public ConversionRule(string sourceId, string targetId, string type, string description, bool required, bool shortcut)
    {
        SourceId = sourceId; TargetId = targetId; Type = type ?? "String"; Description = description ?? ""; Required = required; Shortcut = shortcut;
    }

    public string SourceId { get; }
    public string TargetId { get; }
    public string Type { get; }
    public string Description { get; }
    /// <summary>A required rule without a source row is an error.</summary>
    public bool Required { get; }
    public bool Shortcut { get; }
}

public sealed class ConversionMapping
{
    public ConversionMapping(int version, string id, int targetSchemaVersion, IReadOnlyList<ConversionRule> rules)
    {
        Version = version; Id = id; TargetSchemaVersion = targetSchemaVersion; Rules = rules ?? Array.Empty<ConversionRule>();
    }

    public int Version { get; }
    public string Id { get; }
    public int TargetSchemaVersion { get; }
    public IReadOnlyList<ConversionRule> Rules { get; }
}

public sealed record ConversionValue(string SourceId, string TargetId, object Value);

/// <summary>Two targets that would receive the same key chord.</summary>
public sealed record ConversionConflict(string TargetId, string OtherTargetId, string Chord);

public sealed record ConversionPreview(IReadOnlyList<ConversionValue> Values, IReadOnlyList<string> Errors, IReadOnlyList<ConversionConflict> BindingConflicts);

public sealed record ConversionResult(int Written);

public sealed class ConfigConverter
{
    private readonly ConversionMapping mapping;

    public ConfigConverter(ConversionMapping mapping) => this.mapping = mapping ?? throw new ArgumentNullException(nameof(mapping));

    /// <summary>Turns each row into a typed value by its rule, collecting errors and shortcut conflicts.</summary>
    public ConversionPreview Preview(IEnumerable<KeyValuePair<string, string>> rows)
    {
        var values = new List<ConversionValue>();
        var errors = new List<string>();
        foreach (var row in rows ?? Array.Empty<KeyValuePair<string, string>>())
        {
            var rule = mapping.Rules.FirstOrDefault(item => item.SourceId == row.Key);
            if (rule == null) { errors.Add(row.Key + ": no conversion rule."); continue; }
            if (Convert(rule, row.Value ?? "", out var value)) values.Add(new ConversionValue(rule.SourceId, rule.TargetId, value));
            else errors.Add(row.Key + ": \"" + row.Value + "\" is not a valid " + rule.Type + ".");
        }
        foreach (var rule in mapping.Rules.Where(rule => rule.Required && values.All(value => value.SourceId != rule.SourceId)))
            errors.Add(rule.SourceId + ": missing.");
        var conflicts = new List<ConversionConflict>();
        var chords = values.Where(value => mapping.Rules.Any(rule => rule.Shortcut && rule.TargetId == value.TargetId))
            .Select(value => (value.TargetId, Chord: HotkeyChord.Parse((string)value.Value))).Where(item => !item.Chord.IsNone).ToArray();
        for (var index = 0; index < chords.Length; index++)
            foreach (var earlier in chords.Take(index))
                if (earlier.Chord == chords[index].Chord && earlier.TargetId != chords[index].TargetId)
                    conflicts.Add(new ConversionConflict(chords[index].TargetId, earlier.TargetId, chords[index].Chord.ToString()));
        return new ConversionPreview(values, errors, conflicts);
    }

    /// <summary>
    /// Writes a preview: choices name the source to use where several rows reach one target, bindings say
    /// "keep" or "skip" for each binding conflict. The target validates, backs up, then writes at once.
    /// </summary>
    public ConversionResult Apply(ConversionPreview preview, IConversionTarget target, IReadOnlyDictionary<string, string> choices,
        IReadOnlyDictionary<string, string> bindings)
    {
        if (preview == null || target == null) throw new ArgumentNullException(nameof(preview));
        if (preview.Errors.Count != 0) throw new InvalidOperationException("The preview has errors.");
        if (target.SchemaVersion != mapping.TargetSchemaVersion) throw new InvalidOperationException("The target changed its schema since the preview.");
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var group in preview.Values.GroupBy(value => value.TargetId, StringComparer.Ordinal))
        {
            var chosen = group.First();
            if (group.Select(value => Text(value.Value)).Distinct().Count() > 1)
            {
                if (choices == null || !choices.TryGetValue(group.Key, out var source) || group.All(value => value.SourceId != source))
                    throw new InvalidOperationException(group.Key + " has several source values; choose one.");
                chosen = group.First(value => value.SourceId == source);
            }
            values[group.Key] = chosen.Value;
        }
        foreach (var conflict in preview.BindingConflicts)
        {
            var answer = bindings != null && bindings.TryGetValue(conflict.TargetId, out var given) ? given : "";
            if (answer == "skip") values.Remove(conflict.TargetId);
            else if (answer != "keep") throw new InvalidOperationException(conflict.TargetId + " shares " + conflict.Chord + " with " + conflict.OtherTargetId + "; keep or skip it.");
        }
        (target as IValidatedConversionTarget)?.Validate(values);
        target.Backup();
        target.WriteAtomic(values);
        return new ConversionResult(values.Count);
    }

    private static string Text(object value) => System.Convert.ToString(value, CultureInfo.InvariantCulture);

    private static bool Convert(ConversionRule rule, string text, out object value)
    {
        text = text.Trim();
        value = text;
        switch (rule.Shortcut ? "KeyboardShortcut" : rule.Type)
        {
            case "Boolean": { var ok = bool.TryParse(text, out var parsed); value = parsed; return ok; }
            case "Int32": { var ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed); value = parsed; return ok; }
            case "Single": { var ok = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed); value = parsed; return ok; }
            case "Double": { var ok = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed); value = parsed; return ok; }
            case "KeyboardShortcut":
                var chord = HotkeyChord.Parse(text);
                value = chord.ToString();
                return !chord.IsNone || text.Length == 0 || text.Equals("None", StringComparison.OrdinalIgnoreCase);
            default: return true;
        }
    }
}
