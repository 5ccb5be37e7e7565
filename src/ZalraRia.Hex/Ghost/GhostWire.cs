/*
 * Models the ghost toggle between a requester and the authority. GhostRequester turns a desired
 * on/off wish into at most one paced request at a time, GhostDecision produces the authority's
 * single answer from its checks, and GhostNotices maps refusals to text keys. GhostPublisher paces
 * delivery of numbered revisions to each peer, and GhostVanillaRule and GhostVanillaGrace decide
 * when vanilla clients block the feature. GhostWire gives each of the four messages a fixed byte
 * layout and rejects any input that does not match it exactly.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Hex.Ghost
{
    /// <summary>
    /// Identifies a character by a user number and an id; the all-zero key is the none value, which
    /// requests and sets reject.
    /// </summary>
    public readonly struct GhostKey : IEquatable<GhostKey>, IComparable<GhostKey>
    {
        public GhostKey(long user, uint id) { User = user; Id = id; }

        public long User { get; }
        public uint Id { get; }
        public bool IsNone { get { return User == 0 && Id == 0; } }
        public bool Equals(GhostKey other) { return User == other.User && Id == other.Id; }
        public override bool Equals(object obj) { return obj is GhostKey && Equals((GhostKey)obj); }
        /// <summary>
        /// Consistent with Equals, since both fields feed the hash, with the user part multiplied
        /// by 397 before the XOR with the id.
        /// </summary>
        public override int GetHashCode() { return User.GetHashCode() * 397 ^ (int)Id; }

        public int CompareTo(GhostKey other)
        {
            // Orders by user first and by id only on a tie, so 1:9 sorts before 2:0.
            int order = User.CompareTo(other.User);
            return order == 0 ? Id.CompareTo(other.Id) : order;
        }

        public static bool operator ==(GhostKey a, GhostKey b) { return a.Equals(b); }
        public static bool operator !=(GhostKey a, GhostKey b) { return !a.Equals(b); }
        public override string ToString() { return User + ":" + Id; }
    }

    /// Authority answer. Exactly one presentation state is sent.
    public readonly struct GhostAnswer : IEquatable<GhostAnswer>
    {
        public GhostAnswer(GhostState state, GhostReason reason)
        { State = state; Reason = reason; }

        public GhostState State { get; }
        public GhostReason Reason { get; }
        /// <summary>
        /// Only a confirmed answer keeps the ghost; Off and every refusal mean it is not kept.
        /// </summary>
        public bool Keeps { get { return State == GhostState.Confirmed; } }
        public bool Equals(GhostAnswer other) { return State == other.State && Reason == other.Reason; }
        public override bool Equals(object obj) { return obj is GhostAnswer && Equals((GhostAnswer)obj); }
        /// <summary>
        /// State times 16 plus reason gives distinct hashes for any pair whose reason value is
        /// below 16.
        /// </summary>
        public override int GetHashCode() { return (int)State * 16 + (int)Reason; }
        /// <summary>
        /// Prints the state and reason, such as Refused:Capacity, or just the state name when there
        /// is no reason.
        /// </summary>
        public override string ToString() { return State + (Reason == GhostReason.None ? "" : ":" + Reason); }
    }

    public static class GhostDecision
    {
        /// Denial precedence: inactive, character, off, denied, vanilla,
        /// capacity. Denial is independent of the wish; Off needs no permission
        /// or capacity showing.
        public static GhostAnswer Decide(GhostVerb verb, bool active, bool characterMatches,
            bool allowed, bool capacityAvailable, bool vanillaBlocked = false)
        {
            if (!active) return new GhostAnswer(GhostState.Refused, GhostReason.Inactive);
            if (!characterMatches) return new GhostAnswer(GhostState.Refused, GhostReason.Character);
            // Off returns here, before the permission, vanilla and capacity checks, so switching
            // off fails only when not active or on a character mismatch; for example, Off with
            // allowed false still answers Off.
            if (verb == GhostVerb.Off) return new GhostAnswer(GhostState.Off, GhostReason.None);
            if (!allowed) return new GhostAnswer(GhostState.Refused, GhostReason.Denied);
            if (vanillaBlocked) return new GhostAnswer(GhostState.Refused, GhostReason.Vanilla);
            if (!capacityAvailable) return new GhostAnswer(GhostState.Refused, GhostReason.Capacity);
            return new GhostAnswer(GhostState.Confirmed, GhostReason.None);
        }
    }

    /// Apparent key plus wish and confirmed metadata.
    public readonly struct GhostRequestFacts : IEquatable<GhostRequestFacts>
    {
        /// <summary>
        /// A null stamp is stored as empty, so null and empty stamps compare equal.
        /// </summary>
        public GhostRequestFacts(long generation, GhostKey character, bool wish, bool confirmed, string stamp)
        {
            Generation = generation; Character = character; Wish = wish;
            Confirmed = confirmed; Stamp = stamp ?? "";
        }

        public long Generation { get; }
        public GhostKey Character { get; }
        public bool Wish { get; }
        public bool Confirmed { get; }
        public string Stamp { get; }

        /// <summary>
        /// Compares everything except Confirmed, so a confirmation arriving for the same wish does
        /// not count as a new request.
        /// </summary>
        internal bool SameKey(GhostRequestFacts other)
        {
            return Generation == other.Generation && Character == other.Character
                && Wish == other.Wish && string.Equals(Stamp, other.Stamp, StringComparison.Ordinal);
        }

        public bool Equals(GhostRequestFacts other)
        {
            return SameKey(other) && Confirmed == other.Confirmed;
        }
        public override bool Equals(object obj) { return obj is GhostRequestFacts && Equals((GhostRequestFacts)obj); }
        /// <summary>
        /// Confirmed is left out of the hash, which stays consistent with Equals because equal
        /// facts also share every hashed field.
        /// </summary>
        public override int GetHashCode() { return Generation.GetHashCode() * 397 ^ Character.GetHashCode()
            ^ Wish.GetHashCode() ^ Stamp.GetHashCode(); }
    }

    /// At most one request is outstanding and at least one second separates
    /// submissions. A completion without an answer backs off.
    public sealed class GhostRequester
    {
        public const double Spacing = 1.0;
        public const double FailureDelay = 5.0;
        public const int MaxAttempts = 3;

        /// <summary>
        /// current holds the latest facts seen by Next; sent holds the facts of the request in
        /// flight, kept to tell whether a completion still answers the current wish.
        /// </summary>
        private GhostRequestFacts? current, sent;
        /// <summary>
        /// Starts at negative infinity so the first Next may send at any time.
        /// </summary>
        private double nextAllowed = double.NegativeInfinity;
        private int attempts;
        private bool answered, inFlight;
        public bool InFlight { get { return inFlight; } }

        public GhostVerb? Next(double now, GhostRequestFacts facts)
        {
            // A none character returns before any state changes, so the tracked facts stay as they
            // were.
            if (facts.Character.IsNone) return null;
            // A change in generation, character, wish or stamp restarts the attempt budget and
            // clears answered; a change in Confirmed alone does not.
            if (current == null || !current.Value.SameKey(facts))
            {
                current = facts; attempts = 0; answered = false;
            }
            // Nothing is sent when the wish already matches the confirmed state, a request is
            // outstanding, this key was answered, three attempts are used, or the spacing or
            // failure delay has not yet passed.
            if (facts.Wish == facts.Confirmed || inFlight || answered
                || attempts >= MaxAttempts || now < nextAllowed) return null;
            attempts++;
            inFlight = true;
            sent = facts;
            // nextAllowed is not reset when the key changes, so a new wish still waits out the
            // one-second spacing after the previous send.
            nextAllowed = now + Spacing;
            return facts.Wish ? GhostVerb.On : GhostVerb.Off;
        }

        public void Completed(double now, bool wasAnswered)
        {
            // Completions with no request in flight are ignored, so a duplicate call cannot clear
            // state twice.
            if (!inFlight) return;
            inFlight = false;
            // If the wish changed while the request was out, sent no longer matches current and
            // the answer is not recorded, which leaves the new wish free to send.
            bool same = sent != null && current != null && sent.Value.SameKey(current.Value);
            if (wasAnswered)
            {
                if (same) answered = true;
            }
            else nextAllowed = Math.Max(nextAllowed, now + FailureDelay);
            sent = null;
        }

        public void Reset() { current = sent = null; attempts = 0; answered = inFlight = false; nextAllowed = double.NegativeInfinity; }
    }

    /// Latest desired snapshot per peer with independent reliable delivery and
    /// bounded backoff.
    public sealed class GhostPublisher
    {
        public const double Spacing = 2.0;
        public const double MaxBackoff = 10.0;

        /// <summary>
        /// Delivery state for one peer; a Delivered value of -1 means no revision has been
        /// acknowledged yet.
        /// </summary>
        private sealed class Peer
        {
            public bool InFlight;
            public long Delivered = -1;
            public double NextAttempt;
            public int Failures;
        }

        private readonly Dictionary<string, Peer> peers =
            new Dictionary<string, Peer>(StringComparer.Ordinal);

        /// <summary>
        /// A peer that was never sent to is due only for a non-empty snapshot; a known peer is due
        /// when it is idle, behind the given revision and past its next-attempt time.
        /// </summary>
        public bool Due(string peer, long revision, bool empty, double now)
        {
            Peer state;
            if (!peers.TryGetValue(peer, out state)) return !empty;
            return !state.InFlight && state.Delivered != revision && now >= state.NextAttempt;
        }

        public void Sent(string peer, long revision, double now)
        {
            Peer state;
            // Sending creates the peer entry, which the later Delivered and Failed calls look up.
            if (!peers.TryGetValue(peer, out state)) peers[peer] = state = new Peer();
            state.InFlight = true;
            // Puts the earliest next attempt two seconds out; Delivered leaves this time alone, so
            // it also paces the next revision.
            state.NextAttempt = now + Spacing;
        }

        public void Delivered(string peer, long revision)
        {
            Peer state;
            // Acknowledgements for peers dropped by Retain or Clear are ignored.
            if (!peers.TryGetValue(peer, out state)) return;
            state.InFlight = false; state.Delivered = revision; state.Failures = 0;
        }

        public void Failed(string peer, double now)
        {
            Peer state;
            if (!peers.TryGetValue(peer, out state)) return;
            state.InFlight = false;
            // Failures are capped at 8, and the wait is 2^failures seconds capped at 10: 2, then
            // 4, then 8, then 10 for every later failure.
            state.Failures = Math.Min(state.Failures + 1, 8);
            state.NextAttempt = now + Math.Min(MaxBackoff, Math.Pow(2, state.Failures));
        }

        public void Retain(IEnumerable<string> live)
        {
            if (peers.Count == 0) return;
            // A caller's collection is queried with its own Contains. Any other sequence is copied
            // into an ordinal set, and null counts as empty, so every peer is dropped.
            var present = live as ICollection<string> ?? new HashSet<string>(live ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Removals are collected first because removing from the dictionary while enumerating
            // its keys would throw.
            List<string> missing = null;
            foreach (string peer in peers.Keys)
                if (!present.Contains(peer)) (missing ?? (missing = new List<string>())).Add(peer);
            if (missing != null) foreach (string peer in missing) peers.Remove(peer);
        }

        public void Clear() { peers.Clear(); }
    }

    /// The persisted setting and the connected vanilla population.
    public static class GhostVanillaRule
    {
        public const GhostVanillaPolicy Default = GhostVanillaPolicy.Allow;

        /// <summary>
        /// Blocks only when the policy is Refuse and vanilla clients are connected; Allow never
        /// blocks.
        /// </summary>
        public static bool Blocks(GhostVanillaPolicy policy, bool vanillaClientsConnected)
        {
            return policy == GhostVanillaPolicy.Refuse && vanillaClientsConnected;
        }

        /// Unknown population counts as vanilla only under Refuse.
        public static bool VanillaPresent(GhostVanillaPolicy policy, bool known, bool anyVanilla)
        {
            // A known population reports the actual flag; an unknown one counts as vanilla under
            // Refuse and as none otherwise.
            return known ? anyVanilla : policy == GhostVanillaPolicy.Refuse;
        }

        /// A settled negotiation blocks unless the peer has both Crucible and Hex.
        public static bool BlocksForPeer(bool pending, bool crucible, bool hasHex)
        {
            // A pending negotiation never blocks; once it is settled, a peer lacking Crucible or
            // Hex blocks.
            return !pending && (!crucible || !hasHex);
        }
    }

    /// Under Refuse, an unknown population blocks at once; known vanilla
    /// presence blocks only after a grace period.
    public sealed class GhostVanillaGrace
    {
        public const double GraceSeconds = 5.0;
        /// <summary>
        /// Time the current run of known vanilla presence began, or NaN while no timer is running.
        /// </summary>
        private double since = double.NaN;

        public bool Blocks(GhostVanillaPolicy policy, bool known, bool anyVanilla, double now)
        {
            // Any policy other than Refuse, or a known population with no vanilla clients, stops
            // the timer and allows.
            if (policy != GhostVanillaPolicy.Refuse || (known && !anyVanilla))
                { since = double.NaN; return false; }
            // An unknown population also clears the timer, so a later known vanilla sighting
            // starts a fresh five-second grace.
            if (!known) { since = double.NaN; return true; }
            if (double.IsNaN(since)) since = now;
            // The timer starts only on a call, so the caller must keep polling; for example,
            // vanilla first seen at 10 blocks from 15 onward.
            return now - since >= GraceSeconds;
        }

        public void Reset() { since = double.NaN; }
    }

    /// One-shot presentation keys for revoke, refusal reasons, and the vanilla setting.
    public static class GhostNotices
    {
        public const string RevokedKey = "ghost_revoked";
        public const string SettingKey = "ghost_vanilla_setting";

        /// Player notice key for a definite refusal (null for Off/Confirmed).
        public static string RefusalKey(GhostReason reason)
        {
            // None and any undefined reason fall to the default and yield null. These literals are
            // repeated in TextKeys, so a new reason needs its key added in both places.
            switch (reason)
            {
                case GhostReason.Inactive: return "ghost_refused_inactive";
                case GhostReason.Character: return "ghost_refused_character";
                case GhostReason.Denied: return "ghost_refused_denied";
                case GhostReason.Capacity: return "ghost_refused_capacity";
                case GhostReason.Vanilla: return "ghost_refused_vanilla";
                default: return null;
            }
        }

        public static string For(GhostAnswer answer)
        {
            // Off and Confirmed answers have no notice.
            if (answer.State != GhostState.Refused) return null;
            return RefusalKey(answer.Reason);
        }

        /// Every localization key this client may show, for the no-missing-key
        /// guarantee (the refusal keys plus the two presentation notices).
        public static IReadOnlyList<string> TextKeys { get; } = new[]
        {
            "ghost_refused_inactive", "ghost_refused_character", "ghost_refused_denied",
            "ghost_refused_capacity", "ghost_refused_vanilla", RevokedKey, SettingKey
        };
    }

    /// Strict wire layouts for ghost requests, answers, sets and acks. Each message has its own
    /// format byte and an exact length; anything else is a FormatException.
    public static class GhostWire
    {
        /// <summary>
        /// Each message type has its own first byte, so a payload of one kind fails the format
        /// check of every other decoder.
        /// </summary>
        private const byte RequestFormat = 1, AnswerFormat = 2, SetFormat = 3, AckFormat = 4;

        /// <summary>
        /// Off and Confirmed carry no reason; a refusal always names one.
        /// </summary>
        private static bool Valid(GhostAnswer answer)
        {
            // Undefined enum values produced by casting a byte are rejected before the pairing
            // rule is checked.
            if (!Enum.IsDefined(typeof(GhostState), answer.State) || !Enum.IsDefined(typeof(GhostReason), answer.Reason))
                return false;
            // A refusal must carry a reason and any other state must carry None; for example,
            // Refused:None and Off:Denied both fail.
            return (answer.State == GhostState.Refused) == (answer.Reason != GhostReason.None);
        }

        private static bool Valid(long revision, GhostKey[] keys)
        {
            // The revision must be non-negative, and the array must be non-null with at most
            // GhostRegistry.MaxPeers keys.
            if (revision < 0 || keys == null || keys.Length > GhostRegistry.MaxPeers) return false;
            var seen = new HashSet<GhostKey>();
            // A none key or a repeat of an earlier key invalidates the whole set.
            foreach (GhostKey key in keys) if (key.IsNone || !seen.Add(key)) return false;
            return true;
        }

        private static System.IO.BinaryReader Reader(byte[] bytes, byte format)
        {
            // Null, empty or wrong-format input fails here, before any length check in the
            // callers.
            if (bytes == null || bytes.Length == 0 || bytes[0] != format)
                throw new FormatException("Invalid ghost format.");
            var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes, false));
            // Consumes the format byte so that callers start reading at the body.
            reader.ReadByte();
            return reader;
        }

        private static byte[] Write(Action<System.IO.BinaryWriter> body)
        {
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                // BinaryWriter writes integers little-endian, and the decoders read them back the
                // same way with BinaryReader.
                body(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// Layout: format 1, verb byte, Int64 user, UInt32 id: 14 bytes.
        public static byte[] EncodeRequest(GhostVerb verb, GhostKey character)
        {
            // An undefined verb or a none character is a caller error and throws
            // ArgumentException, whereas decoding throws FormatException.
            if (!Enum.IsDefined(typeof(GhostVerb), verb) || character.IsNone)
                throw new ArgumentException("Invalid ghost request.");
            return Write(writer =>
            {
                writer.Write(RequestFormat); writer.Write((byte)verb);
                writer.Write(character.User); writer.Write(character.Id);
            });
        }

        public static (GhostVerb Verb, GhostKey Character) DecodeRequest(byte[] bytes)
        {
            using (var reader = Reader(bytes, RequestFormat))
            {
                // The size is 1 format byte, 1 verb byte, 8 user bytes and 4 id bytes, which is
                // 14; shorter or longer input is rejected before any field is read.
                if (bytes.Length != 14) throw new FormatException("Invalid ghost request length.");
                // The verb byte is cast first and checked against the defined values only after
                // the key is read.
                var verb = (GhostVerb)reader.ReadByte();
                var character = new GhostKey(reader.ReadInt64(), reader.ReadUInt32());
                if (!Enum.IsDefined(typeof(GhostVerb), verb) || character.IsNone)
                    throw new FormatException("Invalid ghost request.");
                return (verb, character);
            }
        }

        /// Layout: format 2, state byte, reason byte: 3 bytes.
        public static byte[] EncodeAnswer(GhostAnswer answer)
        {
            if (!Valid(answer)) throw new ArgumentException("Invalid ghost answer.");
            // Written directly without a stream because the layout is three single bytes.
            return new[] { AnswerFormat, (byte)answer.State, (byte)answer.Reason };
        }

        public static GhostAnswer DecodeAnswer(byte[] bytes)
        {
            // Length and format are checked up front, so no reader is needed.
            if (bytes == null || bytes.Length != 3 || bytes[0] != AnswerFormat)
                throw new FormatException("Invalid ghost answer.");
            var answer = new GhostAnswer((GhostState)bytes[1], (GhostReason)bytes[2]);
            if (!Valid(answer)) throw new FormatException("Invalid ghost answer.");
            return answer;
        }

        /// Layout: format 3, Int64 revision, UInt16 count, then 12 bytes per key (Int64 user,
        /// UInt32 id): 11 + 12 * count bytes.
        public static byte[] EncodeSet(long revision, GhostKey[] keys)
        {
            // Validation runs first, so the count written as UInt16 is the length of an
            // already-checked array.
            if (!Valid(revision, keys)) throw new ArgumentException("Invalid ghost set.");
            return Write(writer =>
            {
                writer.Write(SetFormat); writer.Write(revision); writer.Write((ushort)keys.Length);
                // Each key adds 12 bytes; for example, two keys encode to 11 + 24 = 35 bytes.
                foreach (GhostKey key in keys) { writer.Write(key.User); writer.Write(key.Id); }
            });
        }

        public static GhostSet DecodeSet(byte[] bytes)
        {
            using (var reader = Reader(bytes, SetFormat))
            {
                // The 11-byte header check comes before the reads, so reading the revision and
                // count never runs past the end.
                if (bytes.Length < 11) throw new FormatException("Invalid ghost set length.");
                long revision = reader.ReadInt64();
                int count = reader.ReadUInt16();
                // The count is bounded before the length check, so no large list is built.
                if (count > GhostRegistry.MaxPeers || bytes.Length != 11 + count * 12)
                    throw new FormatException("Invalid ghost set length.");
                var keys = new GhostKey[count];
                for (int i = 0; i < count; i++) keys[i] = new GhostKey(reader.ReadInt64(), reader.ReadUInt32());
                // The length is correct at this point; this check rejects a negative revision,
                // none keys and duplicates.
                if (!Valid(revision, keys)) throw new FormatException("Invalid ghost set.");
                return new GhostSet(revision, keys);
            }
        }

        /// Layout: format 4 alone. An ack only ever says the set was taken.
        public static byte[] EncodeAck() { return new[] { AckFormat }; }

        public static bool DecodeAck(byte[] bytes)
        {
            // Returns true or throws; there is no false result.
            if (bytes == null || bytes.Length != 1 || bytes[0] != AckFormat)
                throw new FormatException("Invalid ghost ack.");
            return true;
        }
    }
}
