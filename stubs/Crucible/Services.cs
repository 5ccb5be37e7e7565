// Stand-in for Crucible (the maker's framework): data-file registrations, the custom-skill registry and
// server notices (delivered only to this process's own peer, on the game's HUD).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

public sealed class DataFileRegistration
{
    public DataFileRegistration(string productId, string title, string path, Func<string> read,
        Func<string, IReadOnlyList<string>> validate, Func<string, string, bool> write)
    {
        if (string.IsNullOrWhiteSpace(path) || read == null || validate == null || write == null)
            throw new ArgumentException("A data file needs a path, a reader, a validator and a writer.");
        ProductId = productId; Title = title ?? path; Path = System.IO.Path.GetFullPath(path); Read = read; Validate = validate; Write = write;
    }

    public string ProductId { get; }
    public string Title { get; }
    public string Path { get; }
    public Func<string> Read { get; }
    /// <summary>The problems of a proposed text (none when it is valid).</summary>
    public Func<string, IReadOnlyList<string>> Validate { get; }
    /// <summary>(expected current text, proposed text) → written.</summary>
    public Func<string, string, bool> Write { get; }
}

/// <summary>The data files products let Crucible's file tools read, check and write; one registration per path.</summary>
public static class CyribexDataFiles
{
    private static readonly List<DataFileRegistration> files = new();

    public static IDisposable Register(DataFileRegistration registration)
    {
        if (registration == null) throw new ArgumentNullException(nameof(registration));
        if (!CyribexAuthority.ProductActive(registration.ProductId, out var reason)) throw new InvalidOperationException(CyribexBlockedOptions.Reason(reason));
        if (files.Any(file => string.Equals(file.Path, registration.Path, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(registration.Path + " is already registered.");
        files.Add(registration);
        return new Lease(() => files.Remove(registration));
    }
}

public sealed record CyribexSkillDefinition(string Identity, string Name);

public sealed class CyribexSkill
{
    internal CyribexSkill(CyribexSkillDefinition definition)
    {
        Definition = definition;
        Type = (Skills.SkillType)(Math.Abs(definition.Identity.GetStableHashCode() % 10000) + 1000);
        GameDefinition = new Skills.SkillDef { m_skill = Type };
    }

    public CyribexSkillDefinition Definition { get; }
    public Skills.SkillType Type { get; }
    public Skills.SkillDef GameDefinition { get; }
    public bool Registered { get; internal set; } = true;
}

public static class CyribexSkills
{
    public static SkillRegistry Registry { get; } = new();
    public static IReadOnlyList<CyribexSkill> All => Registry.Skills;
}

public sealed class SkillRegistry
{
    private readonly List<CyribexSkill> skills = new();

    internal IReadOnlyList<CyribexSkill> Skills => skills.ToArray();

    /// <summary>Moves on whenever a skill is added or withdrawn.</summary>
    public long Revision { get; private set; }

    /// <summary>Adds a custom skill (its game type is derived from the identity); Dispose withdraws it.</summary>
    public IDisposable Register(CyribexSkillDefinition definition)
    {
        if (definition == null || string.IsNullOrWhiteSpace(definition.Identity)) throw new ArgumentException("A skill needs an identity.");
        if (skills.Any(skill => skill.Definition.Identity == definition.Identity)) throw new InvalidOperationException(definition.Identity + " is already registered.");
        var skill = new CyribexSkill(definition);
        skills.Add(skill);
        Revision++;
        return new Lease(() => { skill.Registered = false; skills.Remove(skill); Revision++; });
    }
}

public enum ServerNoticePlacement { WorldMessage }

public static class CyribexServerNotices
{
    /// <summary>False when the product is inactive or the peer is not reachable (only this process is).</summary>
    public static bool TrySend(string productId, long peer, string text, ServerNoticePlacement placement)
    {
        if (string.IsNullOrEmpty(text) || !CyribexAuthority.ProductActive(productId, out _) || !SessionReader.IsLocalPeer(peer) ||
            MessageHud.instance == null) return false;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        return true;
    }
}
