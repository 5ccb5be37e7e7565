using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Hex.Ghost
{
    public enum GhostVerb : byte { Off, On }

    public enum GhostState : byte { Off, Confirmed, Refused }

    public enum GhostReason : byte { None, Inactive, Character, Denied, Vanilla, Capacity }

    public enum GhostVanillaPolicy { Allow, Refuse }

    /// Granted keys as of one registry revision.
    public sealed class GhostSet
    {
        public GhostSet(long revision, IReadOnlyList<GhostKey> keys) { Revision = revision; Keys = keys; }

        public long Revision { get; }
        public IReadOnlyList<GhostKey> Keys { get; }
    }

    /// Server grants, one key per peer id, for at most MaxPeers peers. Every change moves the
    /// revision on; a call that changes nothing leaves it.
    public sealed class GhostRegistry
    {
        public const int MaxPeers = 64;

        private readonly Dictionary<string, GhostKey> grants = new Dictionary<string, GhostKey>(StringComparer.Ordinal);

        public int Count { get { return grants.Count; } }
        public long Revision { get; private set; }

        public bool Contains(GhostKey key) { return grants.ContainsValue(key); }

        /// <summary>
        /// A peer already granted may always be granted again, even when the registry is full.
        /// </summary>
        public bool CanAdmit(string id) { return grants.ContainsKey(id) || grants.Count < MaxPeers; }

        public void Grant(string id, GhostKey key)
        {
            if (key.IsNone) throw new ArgumentException("Empty ghost key.");
            if (!CanAdmit(id)) throw new InvalidOperationException("Ghost registry full.");
            GhostKey current;
            if (grants.TryGetValue(id, out current) && current == key) return;
            grants[id] = key;
            Revision++;
        }

        public void Revoke(string id)
        {
            if (grants.Remove(id)) Revision++;
        }

        /// <summary>
        /// Removes the entries keep rejects and returns their ids; one revision step covers them all.
        /// </summary>
        public IReadOnlyList<string> RetainWhere(Func<string, GhostKey, bool> keep)
        {
            var removed = grants.Where(entry => !keep(entry.Key, entry.Value)).Select(entry => entry.Key).ToList();
            foreach (string id in removed) grants.Remove(id);
            if (removed.Count > 0) Revision++;
            return removed;
        }

        /// <summary>
        /// Distinct granted keys in key order.
        /// </summary>
        public GhostKey[] Snapshot() { return grants.Values.Distinct().OrderBy(key => key).ToArray(); }

        public void Clear()
        {
            if (grants.Count == 0) return;
            grants.Clear();
            Revision++;
        }
    }

    /// Client copy of the newest set accepted in its generation.
    public sealed class GhostView
    {
        private readonly HashSet<GhostKey> keys = new HashSet<GhostKey>();
        private long revision = -1;

        public long Generation { get; private set; } = -1;
        public int Count { get { return keys.Count; } }

        public bool Contains(GhostKey key) { return keys.Contains(key); }

        public void Reset(long generation)
        {
            Generation = generation; revision = -1; keys.Clear();
        }

        /// <summary>
        /// Sets of another generation, or no newer than the one held, are ignored (false).
        /// </summary>
        public bool Accept(long generation, long revision, GhostKey[] keys)
        {
            if (keys == null) throw new ArgumentNullException("keys");
            if (generation != Generation || revision <= this.revision) return false;
            this.revision = revision;
            this.keys.Clear();
            this.keys.UnionWith(keys);
            return true;
        }
    }
}
