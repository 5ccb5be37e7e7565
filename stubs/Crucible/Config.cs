// Stand-in for Crucible (the maker's framework): config amends. An amend checks the edit decision, sets
// the entry and saves its file; a batch sets several entries and saves each file once.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>InstanceUser: this game instance's own preferences. Client: settings that govern the session's clients (the mischief policy).</summary>
public enum ConfigScope { InstanceUser, Client }

public readonly record struct ConfigEditDecision(bool Allowed, ConfigBlockReason Reason, bool RequiresServerAmendment);

public readonly record struct ConfigAmendResult(bool Applied, ConfigEditDecision Decision);

public struct ConfigEntryMetadata
{
    public string ProductId { get; set; }
    public ConfigScope Scope { get; set; }
    public ConfigEditDecision Decision { get; set; }
}

public static class CyribexConfig
{
    private static readonly HashSet<ConfigFile> batching = new();
    private static readonly ConfigEditDecision notOwner = new(false, ConfigBlockReason.NotOwner, false);

    public static ConfigEditDecision EditDecision(ConfigScope scope)
    {
        if (!Plugin.IsReady) return new ConfigEditDecision(false, ConfigBlockReason.NotReady, false);
        var session = Plugin.Session;
        if (scope == ConfigScope.InstanceUser || ZNet.instance == null || session.IsAuthority) return new ConfigEditDecision(true, ConfigBlockReason.None, false);
        // A remote client's admin would have the server amend it.
        return session.IsAdmin ? new ConfigEditDecision(true, ConfigBlockReason.None, true) : new ConfigEditDecision(false, ConfigBlockReason.NotHost, false);
    }

    public static bool TryGetMetadata(ConfigEntryBase entry, ref ConfigEntryMetadata metadata) => TryGetMetadata(entry, ref metadata, out _);

    public static ConfigAmendResult Amend<T>(ConfigEntry<T> entry, T value)
    {
        var metadata = default(ConfigEntryMetadata);
        return entry != null && TryGetMetadata(entry, ref metadata)
            ? Amend(entry, metadata.ProductId, metadata.Scope, value, entry.Definition.Key) : new ConfigAmendResult(false, notOwner);
    }

    /// <summary>key names the setting as the caller knows it (for the log).</summary>
    public static ConfigAmendResult Amend<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T value, string key)
    {
        var metadata = default(ConfigEntryMetadata);
        if (entry == null || !TryGetMetadata(entry, ref metadata, out var file) || metadata.ProductId != productId ||
            metadata.Scope != scope) return new ConfigAmendResult(false, notOwner);
        if (Refusal(metadata.Decision) is { } refused) return new ConfigAmendResult(false, refused);
        Write(file, () => entry.Value = value);
        Plugin.Log?.LogDebug(productId + " amended " + (key ?? entry.Definition.Key) + ".");
        return new ConfigAmendResult(true, metadata.Decision);
    }

    /// <summary>Runs apply with saving held back, then saves each file once; a throw restores the entries.</summary>
    public static ConfigAmendResult AmendBatch(string productId, IReadOnlyList<ConfigEntryBase> entries, Action apply, string note)
    {
        if (entries == null || apply == null) throw new ArgumentNullException(nameof(entries));
        var files = new List<ConfigFile>();
        var decision = EditDecision(ConfigScope.InstanceUser);
        foreach (var entry in entries)
        {
            var metadata = default(ConfigEntryMetadata);
            if (entry == null || !TryGetMetadata(entry, ref metadata, out var file) || metadata.ProductId != productId) return new ConfigAmendResult(false, notOwner);
            if (Refusal(metadata.Decision) is { } refused) return new ConfigAmendResult(false, refused);
            if (!files.Contains(file)) files.Add(file);
        }
        var saved = entries.Select(entry => entry.BoxedValue).ToArray();
        var modes = files.Select(file => file.SaveOnConfigSet).ToArray();
        foreach (var file in files) { file.SaveOnConfigSet = false; batching.Add(file); }
        try { apply(); }
        catch
        {
            for (var index = 0; index < entries.Count; index++) entries[index].BoxedValue = saved[index];
            throw;
        }
        finally
        {
            for (var index = 0; index < files.Count; index++) { files[index].SaveOnConfigSet = modes[index]; batching.Remove(files[index]); }
        }
        foreach (var file in files) file.Save();
        Plugin.Log?.LogInfo("Amended " + entries.Count + " settings of " + productId + (string.IsNullOrEmpty(note) ? "." : ": " + note));
        return new ConfigAmendResult(true, decision);
    }

    private static ConfigEditDecision? Refusal(ConfigEditDecision decision) =>
        !decision.Allowed ? decision : decision.RequiresServerAmendment ? new ConfigEditDecision(false, ConfigBlockReason.Unreachable, true) : null;

    /// <summary>Sets values without a save per value, then saves once (not inside a batch, which saves at its end).</summary>
    internal static void Write(ConfigFile file, Action set)
    {
        var mode = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        try { set(); }
        finally { file.SaveOnConfigSet = mode; }
        if (!batching.Contains(file)) file.Save();
    }

    /// <summary>The owner is the plug-in whose ConfigFile holds the entry; Crucible's "Mischief" section has Client scope.</summary>
    private static bool TryGetMetadata(ConfigEntryBase entry, ref ConfigEntryMetadata metadata, out ConfigFile file)
    {
        file = null;
        if (entry == null) return false;
        foreach (var info in Chainloader.PluginInfos.Values)
        {
            var config = info.Instance != null ? info.Instance.Config : null;
            if (config == null || !config.Keys.Any(key => ReferenceEquals(config[key], entry))) continue;
            file = config;
            var scope = info.Metadata.GUID == Plugin.Id && entry.Definition.Section == "Mischief" ? ConfigScope.Client : ConfigScope.InstanceUser;
            metadata = new ConfigEntryMetadata { ProductId = info.Metadata.GUID, Scope = scope, Decision = EditDecision(scope) };
            return true;
        }
        return false;
    }
}
