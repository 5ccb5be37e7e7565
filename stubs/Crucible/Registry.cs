// Stand-in for Crucible (the maker's framework): product registration, capabilities, the session read
// from the game, what peers advertise (only this process here) and the shared contracts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cyribex.Crucible
{
    public enum MultiplayerPolicy { ClientSide }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string id, string name, Version version, Version protocol, Version minimumProtocol,
            MultiplayerPolicy policy, string group)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A product needs an id.", nameof(id));
            Id = id; Name = name ?? id; Version = version ?? throw new ArgumentNullException(nameof(version));
            Protocol = protocol ?? version; MinimumProtocol = minimumProtocol ?? Protocol; Policy = policy; Group = group ?? "";
        }

        public string Id { get; }
        public string Name { get; }
        public Version Version { get; }
        public Version Protocol { get; }
        public Version MinimumProtocol { get; }
        public MultiplayerPolicy Policy { get; }
        public string Group { get; }
    }

    /// <summary>What a product holds in Crucible; Dispose withdraws all of it.</summary>
    public sealed class ProductRegistration : IDisposable
    {
        private readonly List<IDisposable> owned = new();

        internal ProductRegistration(ProductMetadata metadata) => Metadata = metadata;

        public ProductMetadata Metadata { get; }
        public bool IsActive => active && Plugin.IsReady;
        private bool active = true;

        public void AddCapability<T>(string id, Version version, T value) =>
            Own(Plugin.Services.Capabilities.Add(this, id, version, value));

        internal IDisposable Own(IDisposable item)
        {
            if (!IsActive) { item.Dispose(); throw new InvalidOperationException("Product " + Metadata.Id + " is not active."); }
            owned.Add(item);
            return item;
        }

        public void Dispose()
        {
            if (!active) return;
            active = false;
            foreach (var item in owned.ToArray()) item.Dispose();
            owned.Clear();
            Plugin.Services.Withdraw(this);
        }
    }

    internal sealed class Lease : IDisposable
    {
        private Action undo;
        internal Lease(Action undo) => this.undo = undo;
        public void Dispose() { var action = undo; undo = null; action?.Invoke(); }
    }

    public sealed class CrucibleServices
    {
        private readonly Dictionary<string, ProductRegistration> products = new(StringComparer.Ordinal);

        public CapabilityRegistry Capabilities { get; } = new();
        public SessionServices Sessions { get; } = new();
        public OperationRegistry Operations { get; } = new();
        public PeerCommandRegistry PeerCommands { get; } = new();

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (metadata == null) throw new ArgumentNullException(nameof(metadata));
            if (!Plugin.IsReady) throw new InvalidOperationException("Crucible is not ready.");
            if (Find(metadata.Id) != null) throw new InvalidOperationException("Product " + metadata.Id + " is already registered.");
            var registration = new ProductRegistration(metadata);
            products[metadata.Id] = registration;
            Plugin.Log?.LogInfo("Registered " + metadata.Name + " " + metadata.Version + ".");
            return registration;
        }

        internal ProductRegistration Find(string id) =>
            id != null && products.TryGetValue(id, out var registration) && registration.IsActive ? registration : null;

        internal void Withdraw(ProductRegistration registration)
        {
            if (products.TryGetValue(registration.Metadata.Id, out var current) && current == registration)
                products.Remove(registration.Metadata.Id);
        }

        internal void Clear()
        {
            foreach (var registration in products.Values.ToArray()) registration.Dispose();
            products.Clear();
        }
    }

    public sealed class CapabilityRegistry
    {
        private sealed class Entry { internal ProductRegistration Owner; internal string Id; internal Version Version; internal object Value; }
        private readonly List<Entry> entries = new();

        internal IDisposable Add(ProductRegistration owner, string id, Version version, object value)
        {
            if (string.IsNullOrWhiteSpace(id) || version == null) throw new ArgumentException("A capability needs an id and a version.");
            if (entries.Any(entry => entry.Id == id && entry.Owner == owner))
                throw new InvalidOperationException(owner.Metadata.Id + " already offers " + id + ".");
            var added = new Entry { Owner = owner, Id = id, Version = version, Value = value };
            entries.Add(added);
            return new Lease(() => entries.Remove(added));
        }

        /// <summary>Finds a value of type T under id whose version has the asked major and at least its minor.</summary>
        public bool TryResolve<T>(string id, Version version, out T value)
        {
            var found = version == null ? null : entries
                .Where(entry => entry.Id == id && entry.Owner.IsActive && entry.Value is T && Compatible(entry.Version, version))
                .OrderByDescending(entry => entry.Version).FirstOrDefault();
            value = found != null ? (T)found.Value : default;
            return found != null;
        }

        internal string Owner(string id) => entries.FirstOrDefault(entry => entry.Id == id && entry.Owner.IsActive)?.Owner.Metadata.Id;

        internal static bool Compatible(Version offered, Version asked) =>
            offered.Major == asked.Major && offered.Minor >= asked.Minor;
    }

    public sealed class SessionServices
    {
        public PeerDirectory Peers { get; } = new();
    }

    /// <summary>The products each peer advertises. Only this process is known here.</summary>
    public sealed class PeerDirectory
    {
        public bool Resolve(string peerId, string productId, Version protocol)
        {
            var product = Plugin.Services.Find(productId);
            return protocol != null && product != null && SessionReader.IsLocalPeer(peerId) &&
                CapabilityRegistry.Compatible(product.Metadata.Protocol, protocol);
        }
    }

    public enum SessionRole { None, Host, RemoteClient }

    public readonly record struct SessionSnapshot(long Generation, bool AuthorityReady, bool IsAuthority, SessionRole Role,
        long WorldId, bool IsAdmin);

    internal static class SessionReader
    {
        private static object net;
        private static long generation;

        /// <summary>A new ZNet instance starts a new generation; without one there is no session.</summary>
        internal static SessionSnapshot Read()
        {
            var current = ZNet.instance;
            if (current == null)
            {
                net = null;
                return new SessionSnapshot(generation, false, false, SessionRole.None, 0L, false);
            }
            if (!ReferenceEquals(current, net)) { net = current; generation++; }
            var server = current.IsServer();
            var host = server ? null : current.GetServerPeer();
            return new SessionSnapshot(generation, server || host != null && host.IsReady(), server,
                server ? SessionRole.Host : SessionRole.RemoteClient, current.GetWorldUID(), server);
        }

        internal static long LocalPeer => ZDOMan.instance != null ? ZDOMan.instance.GetSessionID() : 0L;

        internal static bool IsLocalPeer(string peerId) =>
            long.TryParse(peerId, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var uid) && IsLocalPeer(uid);

        internal static bool IsLocalPeer(long uid) => uid != 0L && uid == LocalPeer;
    }

    public static class CyribexAuthority
    {
        /// <summary>The product is registered and active, and Crucible runs (a client-side product is allowed in any session).</summary>
        public static bool ProductActive(string productId, out ConfigBlockReason reason)
        {
            reason = !Plugin.IsReady ? ConfigBlockReason.NotReady
                : Plugin.Services.Find(productId) == null ? ConfigBlockReason.Inactive : ConfigBlockReason.None;
            return reason == ConfigBlockReason.None;
        }
    }
}

namespace ZalraRia.Cyribex.Contracts
{
    public static class WearExemptContract
    {
        public static readonly Version ContractVersion = new(1, 0);
    }

    public static class FeatureOwnerContract
    {
        public static string Id(string feature) => "cyribex.features." + feature + ".owner";
    }

    /// <summary>Tells whether some product offers the capability that claims a feature.</summary>
    public sealed class FeatureLink
    {
        public FeatureLink(string id) => Id = id;
        public string Id { get; }

        public bool TryOwned(CapabilityRegistry capabilities, out string owner)
        {
            owner = capabilities?.Owner(Id);
            return owner != null;
        }
    }

    public static class PeerKindContract
    {
        public static readonly Version ContractVersion = new(1, 0);

        /// <summary>0 unknown, 1 vanilla, 2 modded; a failing reader answers unknown.</summary>
        public static int Read(Func<long, int> kinds, long uid)
        {
            try { var kind = kinds?.Invoke(uid) ?? 0; return kind is 1 or 2 ? kind : 0; }
            catch { return 0; }
        }
    }

    public static class VanillaPeersContract
    {
        public static readonly Version ContractVersion = new(1, 0);

        public static bool TryReadAny(Func<int> count, out bool any)
        {
            any = false;
            if (count == null) return false;
            try { any = count() > 0; return true; }
            catch { return false; }
        }
    }
}
