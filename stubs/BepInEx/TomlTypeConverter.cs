// Stand-in for BepInEx.Configuration's value text (BepInEx plug-in loader): KeyboardShortcut and
// TomlTypeConverter, which turns config values into the text of a ".cfg" file and back
// (invariant culture).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration;

public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    readonly KeyCode[] modifiers;

    public static readonly KeyboardShortcut Empty = new(KeyCode.None);

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        // BepInEx throws ArgumentException when modifiers are given with a None main key; this
        // stub drops them silently.
        this.modifiers = mainKey == KeyCode.None ? Array.Empty<KeyCode>()
            : (modifiers ?? Array.Empty<KeyCode>()).Where(key => key != KeyCode.None && key != mainKey).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

    // The main key, then the modifiers, joined by " + "; "None" when no key is set.
    public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Prepend(MainKey));

    // The first key named is the main key. Unknown key names throw FormatException.
    public static KeyboardShortcut Deserialize(string str)
    {
        // BepInEx logs an error and returns Empty for a shortcut it cannot read; this stub throws
        // instead, which SetSerializedValue turns into a warning.
        var parts = (str ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return Empty;
        var keys = parts.Select(part => Enum.TryParse(part, true, out KeyCode key) && Enum.IsDefined(key) && !char.IsDigit(part[0])
            ? key : throw new FormatException("Unknown key '" + part + "' in shortcut '" + str + "'")).ToArray();
        return new KeyboardShortcut(keys[0], keys[1..]);
    }

    // The order of the modifiers does not matter.
    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.OrderBy(key => key).SequenceEqual(other.Modifiers.OrderBy(key => key));
    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
    public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash ^ ((int)key * 397));
    public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
    public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    public override string ToString() => Serialize();
}

public static class TomlTypeConverter
{
    /// <summary>
    /// BepInEx also converts decimal and Unity's Color, Vector2, Vector3, Vector4 and Quaternion;
    /// this stub refuses them, so binding such a setting throws.
    /// </summary>
    public static bool CanConvert(Type type) =>
        type == typeof(string) || type == typeof(bool) || type == typeof(KeyboardShortcut) || type.IsEnum || IsNumber(type);

    static bool IsNumber(Type type) => !type.IsEnum && Type.GetTypeCode(type) is >= TypeCode.SByte and <= TypeCode.Double;

    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == typeof(string)) return Escape((string)value ?? "");
        if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
        if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
        if (valueType.IsEnum) return value.ToString();
        if (IsNumber(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
        throw new InvalidOperationException("Cannot convert from type " + valueType.Name);
    }

    public static object ConvertToValue(string value, Type valueType)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (valueType == typeof(string)) return Unescape(value);
        if (valueType == typeof(bool)) return bool.Parse(value.Trim());
        if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
        if (valueType.IsEnum)
        {
            var parsed = Enum.Parse(valueType, value.Trim(), true);
            // A number that names no member is refused (flags enums take any combination).
            if (!Enum.IsDefined(valueType, parsed) && !valueType.IsDefined(typeof(FlagsAttribute), false))
                throw new FormatException("'" + value + "' is not a " + valueType.Name);
            return parsed;
        }
        if (valueType == typeof(float) || valueType == typeof(double))
            return Convert.ChangeType(double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture), valueType, CultureInfo.InvariantCulture);
        if (IsNumber(valueType)) return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
    }

    // Backslashes and line breaks are escaped so a value stays on its line.
    static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

    static string Unescape(string text)
    {
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char next = text[i] == '\\' && i + 1 < text.Length ? text[i + 1] : '\0';
            char mapped = next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '\\' => '\\', _ => '\0' };
            if (mapped == '\0') result.Append(text[i]);
            else { result.Append(mapped); i++; }
        }
        return result.ToString();
    }
}
