// Stand-in for Crucible (the maker's framework): the mischief (cheat) policy, read from the "Mischief"
// section of Crucible's own config, decided for the local player or for the peer behind a ZRpc.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

public enum MischiefCategory { Resource, BossPower, SkillsAndInventory, Movement, World, Combat, Reveal, Item, Spawning }

public enum MischiefAccess { Allowed, AdminsOnly, ListedPlayers, Denied }

/// <summary>Why something is refused; NotHost is the refusal for not being admin.</summary>
public enum ConfigBlockReason { None, NotHost, NotListed, Denied, NotReady, Inactive, NotOwner, Unreachable }

public readonly record struct MischiefDecision(bool Allowed, ConfigBlockReason Reason);

public readonly record struct BlockedOption(bool Allowed, ConfigBlockReason Reason);

public static class MischiefPolicy
{
    public static string SettingKey(MischiefCategory category) => category.ToString();
}

/// <summary>The players named in the "ListedPlayers" setting: host names (platform ids) or player names.</summary>
public sealed class MischiefPlayers
{
    private MischiefPlayers(IReadOnlyList<string> names) => Names = names;

    public IReadOnlyList<string> Names { get; }

    public static MischiefPlayers Parse(string text, out IReadOnlyList<string> rejected)
    {
        var names = new List<string>();
        var refused = new List<string>();
        foreach (var part in (text ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var name = part.Trim();
            if (name.Length == 0) continue;
            if (name.Length > 64 || name.Any(char.IsControl)) refused.Add(name);
            else if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
        }
        rejected = refused;
        return new MischiefPlayers(names);
    }

    public bool Contains(string name) => !string.IsNullOrWhiteSpace(name) && Names.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase);

    public string Format() => string.Join(", ", Names);
}

public static class CyribexMischief
{
    private static readonly Dictionary<(string, string), MischiefCategory> tags = new();

    public static class Cheats
    {
        /// <summary>A tagged cheat is always decided under its tagged category.</summary>
        public static void Tag(string product, string identifier, MischiefCategory category) => tags[(product, identifier)] = category;
    }

    /// <summary>Changes whenever the policy changes.</summary>
    public static string Policy => !Plugin.IsReady ? "" : string.Join(";",
        Enum.GetValues(typeof(MischiefCategory)).Cast<MischiefCategory>().Select(category => category + "=" + Plugin.Access(category)))
        + ";ListedPlayers=" + Plugin.Players.Format();

    public static MischiefDecision Decide(string product, MischiefCategory category)
    {
        if (!CyribexAuthority.ProductActive(product, out var reason)) return new MischiefDecision(false, reason);
        // The host (or a game without a network session) is admin.
        var local = Player.m_localPlayer;
        return Judge(category, ZNet.instance == null || Plugin.Session.IsAdmin, local != null ? local.GetPlayerName() : "");
    }

    public static bool TryUse(string product, string identifier, MischiefCategory category, string label)
    {
        var tagged = Tagged(product, identifier, category);
        var decision = Decide(product, tagged);
        if (decision.Allowed) Plugin.Log?.LogInfo("Mischief used: " + label + " (" + product + " " + identifier + ", " + tagged + ").");
        return decision.Allowed;
    }

    public static BlockedOption Query(string product, string identifier, MischiefCategory category)
    {
        var decision = Decide(product, Tagged(product, identifier, category));
        return new BlockedOption(decision.Allowed, decision.Reason);
    }

    /// <summary>Decides for a connected peer: admin by ZNet.IsAdmin(host name), listed by host name or player name.</summary>
    public static MischiefDecision DecideForPeer(ZRpc rpc, MischiefCategory category)
    {
        if (!Plugin.IsReady) return new MischiefDecision(false, ConfigBlockReason.NotReady);
        var net = ZNet.instance;
        var peer = net == null || rpc == null ? null : net.GetPeers().FirstOrDefault(candidate => candidate != null && candidate.m_rpc == rpc);
        if (peer == null) return new MischiefDecision(false, ConfigBlockReason.Unreachable);
        var host = peer.m_socket?.GetHostName() ?? "";
        return Judge(category, host.Length > 0 && net.IsAdmin(host), host, peer.m_playerName);
    }

    private static MischiefCategory Tagged(string product, string identifier, MischiefCategory category) =>
        tags.TryGetValue((product, identifier), out var tagged) ? tagged : category;

    private static MischiefDecision Judge(MischiefCategory category, bool admin, params string[] names)
    {
        var players = Plugin.Players;
        return Plugin.Access(category) switch
        {
            MischiefAccess.Allowed => new MischiefDecision(true, ConfigBlockReason.None),
            MischiefAccess.AdminsOnly => new MischiefDecision(admin, admin ? ConfigBlockReason.None : ConfigBlockReason.NotHost),
            MischiefAccess.ListedPlayers when admin || names.Any(players.Contains) => new MischiefDecision(true, ConfigBlockReason.None),
            MischiefAccess.ListedPlayers => new MischiefDecision(false, ConfigBlockReason.NotListed),
            _ => new MischiefDecision(false, ConfigBlockReason.Denied)
        };
    }
}

public static class CyribexBlockedOptions
{
    /// <summary>The code of the game's selected language.</summary>
    public static string Language => CyribexLanguages.Current;

    public static string Reason(ConfigBlockReason reason) => reason switch
    {
        ConfigBlockReason.None => "",
        ConfigBlockReason.NotHost => "Only admins may use this here.",
        ConfigBlockReason.NotListed => "Only listed players may use this here.",
        ConfigBlockReason.Denied => "This is not allowed here.",
        ConfigBlockReason.NotReady => "Crucible is not ready.",
        ConfigBlockReason.Inactive => "The mod is not active.",
        ConfigBlockReason.NotOwner => "This setting belongs to another mod.",
        ConfigBlockReason.Unreachable => "The server could not be reached.",
        _ => reason.ToString()
    };
}
