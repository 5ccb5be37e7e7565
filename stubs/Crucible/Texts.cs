// Stand-in for Crucible (the maker's framework): languages and product translations (flat JSON objects
// per language code), shown in the game's selected language, else English, else the key; and logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible;

public static class CyribexLanguages
{
    // The game's language names and their codes.
    private static readonly Dictionary<string, string> codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["English"] = "en", ["German"] = "de", ["French"] = "fr", ["Spanish"] = "es", ["Italian"] = "it",
        ["Portuguese_Brazilian"] = "pt-BR", ["Russian"] = "ru", ["Polish"] = "pl", ["Swedish"] = "sv",
        ["Japanese"] = "ja", ["Korean"] = "ko", ["Chinese"] = "zh-CN", ["Chinese_Trad"] = "zh-TW"
    };

    public static IReadOnlyList<string> Supported { get; } = codes.Values.ToArray();

    /// <summary>The code of the game's selected language ("en" when there is no game language yet or it is unknown).</summary>
    public static string Current
    {
        get
        {
            var name = Localization.instance?.GetSelectedLanguage() ?? "";
            if (codes.TryGetValue(name, out var code)) return code;
            return Supported.FirstOrDefault(item => item.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? "en";
        }
    }
}

public sealed class ProductTranslations
{
    public ProductTranslations(string product, IReadOnlyDictionary<string, string> languages)
    {
        Product = product ?? throw new ArgumentNullException(nameof(product));
        Languages = languages ?? throw new ArgumentNullException(nameof(languages));
    }

    public string Product { get; }
    /// <summary>Language code → JSON text (a flat object of strings).</summary>
    public IReadOnlyDictionary<string, string> Languages { get; }
}

public sealed class CyribexTranslations : IDisposable
{
    private readonly Dictionary<string, Dictionary<string, string>> tables = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> current, english;
    private string language;

    private CyribexTranslations() { }

    /// <summary>Files "code.json" in overrideDirectory, when given, replace single texts.</summary>
    public static CyribexTranslations Register(BepInPlugin metadata, ProductTranslations translations, string overrideDirectory, ManualLogSource log)
    {
        if (metadata == null || translations == null) throw new ArgumentNullException(nameof(translations));
        var catalog = new CyribexTranslations();
        foreach (var pair in translations.Languages) catalog.Load(pair.Key, pair.Value, metadata.GUID, log);
        if (overrideDirectory != null && Directory.Exists(overrideDirectory))
            foreach (var path in Directory.GetFiles(overrideDirectory, "*.json"))
                catalog.Load(Path.GetFileNameWithoutExtension(path), File.ReadAllText(path), metadata.GUID, log);
        catalog.Update();
        return catalog;
    }

    public string Text(string key)
    {
        if (key == null) return "";
        if (current != null && current.TryGetValue(key, out var text)) return text;
        return english != null && english.TryGetValue(key, out text) ? text : key;
    }

    public string Format(string key, params object[] arguments)
    {
        var text = Text(key);
        try { return string.Format(CultureInfo.InvariantCulture, text, arguments ?? Array.Empty<object>()); }
        catch (FormatException) { return text; }
    }

    /// <summary>Follows the game's language.</summary>
    public void Update()
    {
        var code = CyribexLanguages.Current;
        if (code == language) return;
        language = code;
        tables.TryGetValue(code, out current);
        tables.TryGetValue("en", out english);
    }

    public void Dispose()
    {
        tables.Clear();
        current = english = null;
        language = null;
    }

    private void Load(string code, string json, string owner, ManualLogSource log)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("not a JSON object");
            var parsed = document.RootElement.EnumerateObject().ToDictionary(property => property.Name, property =>
                property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : throw new FormatException(property.Name + " is not a string"));
            if (!tables.TryGetValue(code, out var table)) tables[code] = table = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in parsed) table[pair.Key] = pair.Value;
        }
        catch (Exception error) when (error is JsonException or FormatException or ArgumentException)
        {
            log?.LogError(owner + " translations for " + code + " refused: " + error.Message);
        }
    }
}

public sealed class CyribexLog
{
    private readonly ManualLogSource log;
    private readonly string name;

    private CyribexLog(ManualLogSource log, string name) { this.log = log; this.name = name; }

    public static CyribexLog For(ManualLogSource log, string name) => new(log ?? throw new ArgumentNullException(nameof(log)), name ?? "");

    public void Debug(string text) => log.LogDebug("[" + name + "] " + text);

    public void Info(string text) => log.LogInfo("[" + name + "] " + text);
}
