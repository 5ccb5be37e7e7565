/*
 * Holds named preference presets and converts them to and from strict JSON. Read accepts only a
 * version-1 object with selected and presets properties. It checks size, nesting, names, preset
 * count, value types and each preference through the caller's validator, and throws
 * FormatException on any violation. Write emits presets and values in sorted order so identical
 * documents produce identical text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace ZalraRia.Hex.Runtime;
internal sealed class HexPresetDocument
{
    internal string Selected = "";
    /// <summary>
    /// Preset names compare case-insensitively, so "Night" and "night" collide; preference keys
    /// inside a preset compare ordinally.
    /// </summary>
    internal readonly Dictionary<string, Dictionary<string, object>> Presets = new(StringComparer.OrdinalIgnoreCase);
    internal HexPresetDocument Copy()
    {
        HexPresetDocument result = new() { Selected = Selected };
        foreach (KeyValuePair<string, Dictionary<string, object>> preset in Presets)
            result.Presets.Add(preset.Key, new Dictionary<string, object>(preset.Value, StringComparer.Ordinal));
        return result;
    }
}
internal static class HexPresetJson
{
    internal const int MaximumCharacters = 131072;
    internal const int MaximumPresets = 32;
    /// <summary>
    /// Example: " Work" fails the trim check, a 65-character name fails the length check, and a
    /// name containing a tab fails the control-character check.
    /// </summary>
    internal static bool NameValid(string? name) => !string.IsNullOrWhiteSpace(name)
        && name!.Length <= 64 && name.Trim() == name && !name.Any(char.IsControl);
    internal static HexPresetDocument Read(string text, Func<string, object?, bool> valid)
    {
        if (text == "") return new HexPresetDocument();
        if (text.Length > MaximumCharacters) throw new FormatException("Preset file exceeds its size limit.");
        using StringReader reader = new(text);
        using JsonTextReader json = new(reader) { MaxDepth = 8, DateParseHandling = DateParseHandling.None };
        // Duplicate property names at any level throw instead of the last value winning, and
        // MaxDepth 8 bounds nesting.
        JObject root = JObject.Load(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        // Any token after the root object, such as a second object, makes the file invalid.
        if (json.Read()) throw new FormatException("Trailing preset content.");
        if (root.Properties().Any(p => p.Name != "version" && p.Name != "selected" && p.Name != "presets")
            || root["version"]?.Type != JTokenType.Integer || (long)root["version"]! != 1
            || root["selected"]?.Type != JTokenType.String || root["presets"] is not JObject collection)
            throw new FormatException("Unsupported preset document.");
        HexPresetDocument document = new() { Selected = (string)root["selected"]! };
        if (collection.Count > MaximumPresets) throw new FormatException("Too many presets.");
        foreach (JProperty presetProperty in collection.Properties())
        {
            if (!NameValid(presetProperty.Name) || presetProperty.Value is not JObject presetObject
                || document.Presets.ContainsKey(presetProperty.Name)) throw new FormatException("Invalid or duplicate preset name.");
            Dictionary<string, object> values = new(StringComparer.Ordinal);
            foreach (JProperty property in presetObject.Properties())
            {
                object value;
                if (property.Value.Type == JTokenType.Boolean) value = (bool)property.Value;
                else if (property.Value.Type == JTokenType.Integer)
                {
                    long integer = (long)property.Value;
                    // Example: 3000000000 is a valid JSON integer but is outside int range, so it
                    // is rejected rather than truncated.
                    if (integer < int.MinValue || integer > int.MaxValue) throw new FormatException("Preset integer outside range.");
                    value = (int)integer;
                }
                else throw new FormatException("Preset values must be booleans or integers.");
                if (!valid(property.Name, value)) throw new FormatException("Unknown or invalid preset preference.");
                values.Add(property.Name, value);
            }
            document.Presets.Add(presetProperty.Name, values);
        }
        // An empty Selected means no selection; otherwise it must name a loaded preset, matched
        // case-insensitively.
        if (document.Selected != "" && !document.Presets.ContainsKey(document.Selected)) throw new FormatException("Selected preset missing.");
        return document;
    }
    internal static string Write(HexPresetDocument document)
    {
        JObject presets = new();
        foreach (KeyValuePair<string, Dictionary<string, object>> preset in document.Presets.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            JObject values = new();
            // Presets are sorted case-insensitively and values ordinally, so the output is stable
            // regardless of insertion order.
            foreach (KeyValuePair<string, object> property in preset.Value.OrderBy(p => p.Key, StringComparer.Ordinal))
                values.Add(property.Key, JToken.FromObject(property.Value));
            presets.Add(preset.Key, values);
        }
        JObject root = new() { ["version"] = 1, ["selected"] = document.Selected, ["presets"] = presets };
        return root.ToString(Formatting.Indented) + "\n";
    }
}
