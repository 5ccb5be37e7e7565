/*
 * Shared tables and pure helpers for cheat, menu and debug features: key lists, clamps that turn
 * percentage settings into factors, menu layout maths, and binary codecs for area requests and
 * their replies. The types fit together as a pipeline: HexOwnerPlanner groups targets into
 * per-owner batches sized for a HexOwnerCommand, HexOwnerData encodes each batch and its
 * HexOwnerReply, and HexOwnerTally folds those replies into the HexKillReply that HexKillData
 * encodes. Every codec checks its input on both sides, throwing ArgumentException when encoding
 * and FormatException when decoding. The only mutable state is the per-key memory in
 * HexHotkeyValues and the counters in HexOwnerTally.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace ZalraRia.Hex
{
    public static class HexActionKeys
    {
        public static IReadOnlyList<string> Powers { get; } = new[]
        {
            "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder",
            "GP_Yagluth", "GP_Queen", "GP_Ashlands", "GP_DeepNorth"
        };

        /// <summary>
        /// Nine fixed action keys followed by the eight power keys, 17 in all.
        /// </summary>
        public static IReadOnlyList<string> Keys { get; } = new List<string>
        {
            "heal", "rested", "reveal", "poi", "estimatepoi", "seed", "reset",
            "reset_speeds",
            "spawn_protection"
        }.Concat(Powers).ToArray();

        /// <summary>
        /// Each key not listed maps to "actions_power", which covers every entry of Powers, unknown
        /// keys and null.
        /// </summary>
        public static string Label(string key) => key switch
        {
            "heal" => "actions_heal",
            "rested" => "actions_rested",
            "reveal" => "map_reveal",
            "poi" => "poi_actual",
            "estimatepoi" => "poi_estimate",
            "seed" => "seed_label",
            "reset" => "map_reset",
            "reset_speeds" => "speeds_reset_all",
            "spawn_protection" => "spawn_protection_label",
            _ => "actions_power"
        };
    }
    public static class HexCatalog
    {
        /// <summary>
        /// HexSourceImport.PresetKey falls back to this list. Every key here appears in exactly one
        /// Preferences tab or in AlmanacOnly.
        /// </summary>
        public static IReadOnlyList<string> RuntimeKeys { get; } = new[]
        {
            "unlimited_stamina", "unlimited_eitr", "infinite_jumps", "walk_speed", "run_speed",
            "swim_speed", "jump_power", "moon_gravity", "disable_durability_loss",
            "no_carry_limit", "custom_carry_weight", "disable_food_degradation", "god_mode", "ghost_mode",
            "fly", "noclip", "freecam", "fly_speed", "mounted_speed",
            "keep_items", "keep_food", "keep_skills", "keep_status_effects",
            "achievements_despite_cheats", "clear_inventory_marks", "clear_container_marks", "clear_drop_marks",
            "local_time_minute", "local_time_freeze", "bouncy", "super_knockback", "party_hits", "player_size",
            "debug_mode", "esp"
        };

        /// <summary>
        /// Clamps to 10..300 before dividing: 5 gives 0.1, 150 gives 1.5, 1000 gives 3.
        /// </summary>
        public static float SpeedFactor(int percent) => Math.Min(300, Math.Max(10, percent)) / 100f;
        /// <summary>
        /// Clamped to 25..300, so 10 gives 0.25.
        /// </summary>
        public static float SizeFactor(int percent) => Math.Min(300, Math.Max(25, percent)) / 100f;
        /// <summary>
        /// Clamped to 25..500, so 600 gives 5.
        /// </summary>
        public static float JumpFactor(int percent) => Math.Min(500, Math.Max(25, percent)) / 100f;
        /// <summary>
        /// noLimit wins over custom; a custom value of zero or less keeps the native capacity, and
        /// larger values are capped, so 150000 gives 99999.
        /// </summary>
        public static float CarryCapacity(float native, bool noLimit, int custom) => noLimit
            ? float.PositiveInfinity
            : custom <= 0 ? native : Math.Min(99999, custom);
    }
    /// <summary>
    /// Undoes a scale only while nobody else has changed the value: with before 2 and factor 1.5,
    /// Applied is 3, Restore(3) returns 2 but Restore(4) keeps 4. The comparison is exact float
    /// equality.
    /// </summary>
    public readonly struct OwnedScale
    {
        public readonly float Before;
        public readonly float Applied;
        public OwnedScale(float before, float factor) { Before = before; Applied = before * factor; }
        public float Restore(float current) => current == Applied ? Before : current;
    }
    public static class HexDebugView
    {
        public const float DayPerMouse = 0.005f;
        public const float FovMin = 0.5f;
        public const float FovMax = 165f;
        /// <summary>
        /// C# % keeps the sign of the dividend, so negative results are shifted up by one: fraction
        /// 0.1 with mouseY -40 gives 0.1 - 0.2 = -0.1, which becomes 0.9.
        /// </summary>
        public static float Day(float fraction, float mouseY)
        {
            float value = (fraction + mouseY * DayPerMouse) % 1f;
            return value < 0f ? value + 1f : value;
        }
        /// <summary>
        /// Adds mouseX to the field of view and clamps the sum to FovMin..FovMax.
        /// </summary>
        public static float Fov(float fov, float mouseX) => Math.Max(FovMin, Math.Min(FovMax, fov + mouseX));
    }
    /// <summary>
    /// Lets a hotkey toggle an int setting between its safe value and the last other value seen for
    /// that key; bool settings simply flip.
    /// </summary>
    public sealed class HexHotkeyValues
    {
        private readonly Dictionary<string,object> selected = new Dictionary<string,object>(StringComparer.Ordinal);
        public void Remember(string key, object current, object safe)
        {
            // Only int values that differ from the safe value are stored, so the memory never
            // holds the safe value or a non-int.
            if (current is int && !Equals(current, safe)) selected[key] = current;
        }
        /// <summary>
        /// Example with safe 100: current 150 is remembered and next is 100; a later call with
        /// current 100 returns the remembered 150. If nothing was remembered, TryGetValue leaves
        /// next null and the call returns false, as it does for types other than bool and int.
        /// </summary>
        public bool Next(string key, object current, object safe, out object next)
        {
            Remember(key, current, safe); next = safe;
            if (current is bool) { next = !(bool)current; return true; }
            if (!(current is int)) return false;
            if (!Equals(current, safe)) return true;
            return selected.TryGetValue(key, out next);
        }
    }

    public readonly struct HexKillReply
    {
        public int Targets { get; }
        public int Submitted { get; }
        public int Skipped { get; }

        public HexKillReply(int targets, int submitted, int skipped)
        {
            Targets = targets;
            Submitted = submitted;
            Skipped = skipped;
        }
    }

    public readonly struct HexAreaRequest
    {
        public float Radius { get; }
        public HexAreaRequest(float radius) => Radius = radius;
    }

    /// <summary>
    /// Operation ids and byte codecs for area requests, event confirmations and kill tallies.
    /// </summary>
    public static class HexKillData
    {
        public const string OperationId = "cyribex.hex.debug_kill";
        public const string DropsOperationId = "cyribex.hex.debug_drops";
        public const string TameOperationId = "cyribex.hex.debug_tame";
        public const string EventOperationId = "cyribex.hex.debug_event";
        public static readonly Version Version = new Version(1, 0);
        /// <summary>
        /// Upper bound on Targets that Valid accepts in a reply.
        /// </summary>
        public const int MaxTargets = 512;

        /// <summary>
        /// Six bytes: two header bytes, then the radius as a four-byte float. BinaryWriter writes
        /// little-endian. The radius must pass HexOwnerData.ValidRadius, which allows 5..1000.
        /// </summary>
        public static byte[] EncodeRequest(HexAreaRequest request)
        {
            if (!HexOwnerData.ValidRadius(request.Radius))
                throw new ArgumentException("Invalid radius.");
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write((byte)2);
                writer.Write((byte)1);
                writer.Write(request.Radius);
                return stream.ToArray();
            }
        }

        public static HexAreaRequest DecodeRequest(byte[] bytes)
        {
            // Length and header are checked before reading, and the radius is checked again after
            // reading, so NaN or out-of-range values are rejected.
            if (bytes == null || bytes.Length != 6 || bytes[0] != 2 || bytes[1] != 1)
                throw new FormatException("Invalid kill request.");
            using (var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes, false)))
            {
                reader.ReadByte();
                reader.ReadByte();
                float radius = reader.ReadSingle();
                if (!HexOwnerData.ValidRadius(radius)) throw new FormatException("Invalid radius.");
                return new HexAreaRequest(radius);
            }
        }

        /// <summary>
        /// Only a confirmed event can be encoded; the payload is two fixed bytes.
        /// </summary>
        public static byte[] EncodeEvent(bool confirmed)
        {
            if (!confirmed) throw new ArgumentException("Event confirmation required.");
            return new byte[] { 1, 1 };
        }

        /// <summary>
        /// Never returns false; any other payload throws.
        /// </summary>
        public static bool DecodeEvent(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 2 || bytes[0] != 1 || bytes[1] != 1)
                throw new FormatException("Invalid event request.");
            return true;
        }

        /// <summary>
        /// Skipped must equal Targets minus Submitted exactly: 10 targets with 7 submitted needs 3
        /// skipped.
        /// </summary>
        static bool Valid(HexKillReply value) => value.Targets >= 0 && value.Targets <= MaxTargets &&
            value.Submitted >= 0 && value.Skipped >= 0 && value.Submitted <= value.Targets &&
            value.Skipped == value.Targets - value.Submitted;

        /// <summary>
        /// Thirteen bytes: a header byte followed by three Int32 counts.
        /// </summary>
        public static byte[] EncodeReply(HexKillReply value)
        {
            if (!Valid(value)) throw new ArgumentException("Invalid kill result.");
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write((byte)1);
                writer.Write(value.Targets);
                writer.Write(value.Submitted);
                writer.Write(value.Skipped);
                return stream.ToArray();
            }
        }

        public static HexKillReply DecodeReply(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 13 || bytes[0] != 1)
                throw new FormatException("Invalid kill result.");
            using (var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes, false)))
            {
                reader.ReadByte();
                var value = new HexKillReply(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                if (!Valid(value)) throw new FormatException("Invalid kill counts.");
                return value;
            }
        }
    }

    public static class HexMenu
    {
        public const float ValueX = 380f;
        public const float RowEnd = 708f;
        /// <summary>
        /// Caption width plus 18, clamped to 68..150, with the button right-aligned to RowEnd:
        /// caption 40 gives width 68 at x 640, and caption 200 gives width 150 at x 558.
        /// </summary>
        public static (float X, float Width) ResetSpan(float captionWidth)
        {
            float width = Math.Min(150f, Math.Max(68f, captionWidth + 18f));
            return (RowEnd - width, width);
        }
        /// <summary>
        /// The value control stops 10 units before the reset button but is never narrower than 120,
        /// even if it then overlaps. With resetX 640 the limit is 250; with resetX 500 the limit is
        /// 110, which is raised to 120.
        /// </summary>
        public static float ValueWidth(float preferred, float resetX) =>
            Math.Max(120f, Math.Min(preferred, resetX - 10f - ValueX));
        /// <summary>
        /// Each tab name is also a key of Preferences.
        /// </summary>
        public static IReadOnlyList<string> Tabs { get; } = new[]
        {
            "cheats", "movement", "skills", "spawn", "map", "debug", "presets"
        };
        public static IReadOnlyList<string> Speeds { get; } = new[]
            { "walk_speed", "run_speed", "swim_speed", "fly_speed", "mounted_speed" };
        /// <summary>
        /// Settings listed under each tab. quick_actions, skill_editor, map_tools and debug_tools
        /// are not runtime keys.
        /// </summary>
        public static IReadOnlyDictionary<string, string[]> Preferences { get; } = new Dictionary<string, string[]>
        {
            ["cheats"] = new[]
            {
                "god_mode", "ghost_mode", "fly", "noclip", "freecam",
                "unlimited_stamina", "unlimited_eitr", "infinite_jumps",
                "disable_durability_loss", "disable_food_degradation", "no_carry_limit", "custom_carry_weight",
                "keep_items", "keep_food", "keep_skills", "keep_status_effects",
                "quick_actions"
            },
            ["movement"] = new[]
            {
                "moon_gravity", "bouncy", "super_knockback", "party_hits", "jump_power", "player_size",
                "walk_speed", "run_speed", "swim_speed", "fly_speed", "mounted_speed"
            },
            ["skills"] = new[] { "skill_editor" },
            ["spawn"] = new string[0],
            ["map"] = new[] { "map_tools" },
            ["debug"] = new[] { "debug_tools", "debug_mode", "esp", "local_time_minute", "local_time_freeze" },
            ["presets"] = new string[0]
        };
        /// <summary>
        /// The runtime keys that no Preferences tab lists.
        /// </summary>
        public static IReadOnlyList<string> AlmanacOnly { get; } = new[]
        {
            "achievements_despite_cheats", "clear_inventory_marks",
            "clear_container_marks", "clear_drop_marks"
        };
        /// <summary>
        /// Minutes since midnight, so 720 is 12 × 60.
        /// </summary>
        public static IReadOnlyList<(string Label, int Minute)> TimePresets { get; } = new[]
        {
            ("midnight", 0), ("sunrise", 360), ("noon", 720), ("sunset", 1080)
        };
    }

    /// <summary>
    /// A target is identified by the User and Id pair. Both fields drive equality and the hash,
    /// which HashSet and Distinct use elsewhere in this code.
    /// </summary>
    public readonly struct HexTargetId : IEquatable<HexTargetId>
    {
        public long User { get; }
        public uint Id { get; }
        public HexTargetId(long user, uint id) { User = user; Id = id; }
        public bool Equals(HexTargetId other) => User == other.User && Id == other.Id;
        public override bool Equals(object obj) => obj is HexTargetId other && Equals(other);
        public override int GetHashCode() => unchecked(User.GetHashCode() * 397 ^ (int)Id);
        public override string ToString() => User + ":" + Id;
    }

    /// <summary>
    /// The constructor does no checks; HexOwnerData.Encode rejects invalid commands.
    /// </summary>
    public sealed class HexOwnerCommand
    {
        public HexOwnerAction Action { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float Radius { get; }
        public IReadOnlyList<HexTargetId> Targets { get; }
        public HexOwnerCommand(HexOwnerAction action, float x, float y, float z, float radius,
            IReadOnlyList<HexTargetId> targets)
        { Action = action; X = x; Y = y; Z = z; Radius = radius; Targets = targets; }
    }

    public readonly struct HexOwnerReply
    {
        public int Applied { get; }
        public int Skipped { get; }
        public HexOwnerReply(int applied, int skipped) { Applied = applied; Skipped = skipped; }
    }

    public static class HexOwnerData
    {
        public const string CommandId = "cyribex.hex.debug_owner";
        public static readonly Version Version = new Version(2, 0);
        /// <summary>
        /// Most targets one owner command or reply may cover.
        /// </summary>
        public const int MaxBatch = 64;
        public const float MinRadius = 5f;
        public const float MaxRadius = 1000f;
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Only Kill, Drops and Tame can be sent in an owner command; any other value fails Encode
        /// and Decode.
        /// </summary>
        static bool Defined(HexOwnerAction action) =>
            action == HexOwnerAction.Kill || action == HexOwnerAction.Drops ||
            action == HexOwnerAction.Tame;
        public static bool ValidRadius(float radius) =>
            Finite(radius) && radius >= MinRadius && radius <= MaxRadius;
        /// <summary>
        /// Players and tamed creatures are skipped for every action except Drops: Kill on a tamed
        /// creature returns true, while Drops on a player returns false.
        /// </summary>
        public static bool SkipCreature(HexOwnerAction action, bool player, bool tamed) =>
            action != HexOwnerAction.Drops && (player || tamed);

        /// <summary>
        /// Non-finite coordinates return false. The squares are computed in double, so large float
        /// offsets do not overflow, and the boundary is inclusive: with the centre at the origin,
        /// point (3,4,0) and radius 5, 25 &lt;= 25 is true.
        /// </summary>
        public static bool Within(float cx, float cy, float cz, float x, float y, float z, float radius)
        {
            if (!Finite(cx) || !Finite(cy) || !Finite(cz) || !Finite(x) || !Finite(y) || !Finite(z)) return false;
            double dx = x - cx, dy = y - cy, dz = z - cz;
            return dx * dx + dy * dy + dz * dz <= (double)radius * radius;
        }

        /// <summary>
        /// Layout: a version byte, the action byte, four floats (16 bytes) and a ushort count, 20
        /// bytes in all, then 12 bytes per target (Int64 plus UInt32). Three targets give 56 bytes.
        /// The command needs 1..64 distinct targets, a finite centre and a valid radius.
        /// </summary>
        public static byte[] Encode(HexOwnerCommand command)
        {
            if (command == null || !Defined(command.Action) || !Finite(command.X) || !Finite(command.Y) || !Finite(command.Z) ||
                !ValidRadius(command.Radius) ||
                command.Targets == null || command.Targets.Count < 1 || command.Targets.Count > MaxBatch ||
                command.Targets.Distinct().Count() != command.Targets.Count)
                throw new ArgumentException("Invalid owner command.");
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write((byte)2);
                writer.Write((byte)command.Action);
                writer.Write(command.X); writer.Write(command.Y); writer.Write(command.Z);
                writer.Write(command.Radius);
                writer.Write((ushort)command.Targets.Count);
                foreach (var target in command.Targets) { writer.Write(target.User); writer.Write(target.Id); }
                return stream.ToArray();
            }
        }

        public static HexOwnerCommand Decode(byte[] bytes)
        {
            // The fixed 20-byte header is checked before reading, including the action byte.
            if (bytes == null || bytes.Length < 20 || bytes[0] != 2 ||
                !Defined((HexOwnerAction)bytes[1]))
                throw new FormatException("Invalid owner command.");
            using (var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes, false)))
            {
                reader.ReadByte();
                var action = (HexOwnerAction)reader.ReadByte();
                float x = reader.ReadSingle(), y = reader.ReadSingle(), z = reader.ReadSingle();
                float radius = reader.ReadSingle();
                int count = reader.ReadUInt16();
                // After the count is known, the length must equal exactly 20 + count × 12, so
                // trailing or missing bytes are rejected.
                if (!Finite(x) || !Finite(y) || !Finite(z) || !ValidRadius(radius) || count < 1 || count > MaxBatch ||
                    bytes.Length != 20 + count * 12)
                    throw new FormatException("Invalid owner command.");
                var targets = new List<HexTargetId>(count);
                for (int i = 0; i < count; i++)
                    targets.Add(new HexTargetId(reader.ReadInt64(), reader.ReadUInt32()));
                // A target listed twice is rejected, matching the Distinct check in Encode.
                if (targets.Distinct().Count() != count) throw new FormatException("Repeated owner target.");
                return new HexOwnerCommand(action, x, y, z, radius, targets);
            }
        }

        /// <summary>
        /// Each count lies in 0..MaxBatch, and their sum lies in 1..MaxBatch.
        /// </summary>
        static bool Valid(int applied, int skipped) =>
            applied >= 0 && skipped >= 0 && applied <= MaxBatch && skipped <= MaxBatch &&
            applied + skipped >= 1 && applied + skipped <= MaxBatch;

        /// <summary>
        /// Nine bytes: a header byte and two Int32 counts.
        /// </summary>
        public static byte[] EncodeReply(HexOwnerReply reply)
        {
            if (!Valid(reply.Applied, reply.Skipped)) throw new ArgumentException("Invalid owner reply.");
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write((byte)1);
                writer.Write(reply.Applied);
                writer.Write(reply.Skipped);
                return stream.ToArray();
            }
        }

        public static HexOwnerReply DecodeReply(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 9 || bytes[0] != 1)
                throw new FormatException("Invalid owner reply.");
            using (var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes, false)))
            {
                reader.ReadByte();
                int applied = reader.ReadInt32(), skipped = reader.ReadInt32();
                if (!Valid(applied, skipped)) throw new FormatException("Invalid owner counts.");
                return new HexOwnerReply(applied, skipped);
            }
        }
    }

    /// <summary>
    /// An Owner of 0 marks the target as unowned for HexOwnerPlanner.
    /// </summary>
    public readonly struct HexOwnedTarget
    {
        public long Owner { get; }
        public HexTargetId Id { get; }
        public HexOwnedTarget(long owner, HexTargetId id) { Owner = owner; Id = id; }
    }

    public sealed class HexOwnerBatch
    {
        public long Owner { get; }
        public IReadOnlyList<HexTargetId> Ids { get; }
        public HexOwnerBatch(long owner, IReadOnlyList<HexTargetId> ids) { Owner = owner; Ids = ids; }
    }

    public sealed class HexOwnerPlan
    {
        public IReadOnlyList<HexOwnerBatch> Batches { get; }
        public int Targets { get; }
        public int Unowned { get; }
        public bool OverLimit { get; }
        /// <summary>
        /// The constructor is internal, so outside this assembly plans come only from
        /// HexOwnerPlanner.
        /// </summary>
        internal HexOwnerPlan(IReadOnlyList<HexOwnerBatch> batches, int targets,
            int unowned, bool overLimit)
        { Batches = batches; Targets = targets; Unowned = unowned; OverLimit = overLimit; }
    }

    public static class HexOwnerPlanner
    {
        /// <summary>
        /// Groups targets by owner, keeping the order in which owners first appear, and cuts each
        /// group into batches of batchSize. With batchSize 64, an owner with 130 ids gets batches
        /// of 64, 64 and 2.
        /// </summary>
        public static HexOwnerPlan Plan(IEnumerable<HexOwnedTarget> targets,
            int maxTargets, int batchSize)
        {
            if (maxTargets < 1) throw new ArgumentOutOfRangeException("maxTargets");
            if (batchSize < 1) throw new ArgumentOutOfRangeException("batchSize");
            var seen = new HashSet<HexTargetId>(); var order = new List<long>();
            var grouped = new Dictionary<long, List<HexTargetId>>();
            int unowned = 0, targetCount = 0;
            foreach (var item in targets)
            {
                // Deduplication runs before the owner check, so an id seen again under another
                // owner stays with its first owner, or stays unowned.
                if (!seen.Add(item.Id)) continue;
                // Unowned targets are counted but never batched, and they are not part of Targets.
                if (item.Owner == 0) { unowned++; continue; }
                targetCount++;
                List<HexTargetId> ids;
                if (!grouped.TryGetValue(item.Owner, out ids))
                { ids = new List<HexTargetId>(); grouped.Add(item.Owner, ids); order.Add(item.Owner); }
                ids.Add(item.Id);
            }
            // Over the limit, the plan has no batches but still reports the counts.
            if (targetCount > maxTargets)
                return new HexOwnerPlan(new HexOwnerBatch[0], targetCount, unowned, true);
            var batches = new List<HexOwnerBatch>();
            foreach (long owner in order)
                for (int i = 0; i < grouped[owner].Count; i += batchSize)
                    batches.Add(new HexOwnerBatch(owner, grouped[owner].Skip(i).Take(batchSize).ToArray()));
            return new HexOwnerPlan(batches, targetCount, unowned, false);
        }
    }

    /// <summary>
    /// Turns per-batch replies into one HexKillReply. Once Uncertain is set, nothing in this class
    /// clears it.
    /// </summary>
    public sealed class HexOwnerTally
    {
        private readonly int targets;
        private int submitted, recorded;
        public bool Uncertain { get; private set; }
        public HexOwnerTally(int targets)
        {
            if (targets < 0) throw new ArgumentOutOfRangeException("targets");
            this.targets = targets;
        }
        public void Record(int batchSize, HexBatchState state, HexOwnerReply reply)
        {
            // Refused batches also count toward recorded, so total batch sizes above targets are
            // caught.
            recorded += batchSize;
            if (recorded > targets || batchSize < 1) { Uncertain = true; return; }
            // A refused batch adds nothing to submitted, so its targets end up as skipped.
            if (state == HexBatchState.Refused) return;
            if (state == HexBatchState.Unknown) { Uncertain = true; return; }
            // For answered batches, Applied plus Skipped must equal the batch size.
            if (reply.Applied < 0 || reply.Skipped < 0 ||
                reply.Applied + reply.Skipped != batchSize) { Uncertain = true; return; }
            submitted += reply.Applied;
        }
        /// <summary>
        /// Targets never recorded also count as skipped. Example with 100 targets: a 64 batch
        /// answered with 60 applied and 4 skipped, plus a refused 36 batch, gives 60 submitted and
        /// 40 skipped.
        /// </summary>
        public HexKillReply Reply
        {
            get
            {
                if (Uncertain) throw new InvalidOperationException("Owner outcome uncertain.");
                return new HexKillReply(targets, submitted, targets - submitted);
            }
        }
    }

    public static class HexPoiRows
    {
        public const string CapabilityId = "cyribex.thing.poi";
        public static readonly Version Version = new Version(1, 0);
        public const int Maximum = 512;
        /// <summary>
        /// Maps known location names to localisation tokens; Select drops rows whose name is not a
        /// key here.
        /// </summary>
        static readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Eikthyrnir"] = "$enemy_eikthyr", ["GDKing"] = "$enemy_gdking",
            ["Bonemass"] = "$enemy_bonemass", ["Dragonqueen"] = "$enemy_dragon",
            ["GoblinKing"] = "$enemy_goblinking", ["Mistlands_DvergrBossEntrance1"] = "$enemy_seekerqueen",
            ["FaderLocation"] = "$enemy_fader", ["DN_Bossroom"] = "$enemy_frozenking",
            ["Vendor_BlackForest"] = "$npc_haldor", ["Hildir_camp"] = "$npc_hildir",
            ["BogWitch_Camp"] = "$npc_bogwitch"
        };
        public static bool Trader(string name) =>
            name == "Vendor_BlackForest" || name == "Hildir_camp" || name == "BogWitch_Camp";
        /// <summary>
        /// Unknown names are returned unchanged.
        /// </summary>
        public static string Token(string name) => names.TryGetValue(name, out string value) ? value : name;

        /// <summary>
        /// Finite and within ±20000 on each axis.
        /// </summary>
        static bool Coordinate(float value) => !float.IsNaN(value) &&
            !float.IsInfinity(value) && Math.Abs(value) <= 20000f;
        /// <summary>
        /// Keeps rows with a known name and valid coordinates, throws once more than Maximum valid
        /// rows are seen, and removes exact duplicates using Tuple equality. For traders, if any
        /// row of that name has Item5 true, the rows of that name with Item5 false are dropped: two
        /// Hildir_camp rows with only one flagged keep just the flagged one, and two unflagged rows
        /// are both kept.
        /// </summary>
        public static IReadOnlyList<Tuple<string, float, float, float, bool>> Select(
            IEnumerable<Tuple<string, float, float, float, bool>> source)
        {
            var valid = new List<Tuple<string, float, float, float, bool>>();
            foreach (var item in source)
            {
                // A null name becomes "", which is not a key, so the row is skipped. Invalid rows
                // never count toward the limit.
                if (item == null || !names.ContainsKey(item.Item1 ?? "") ||
                    !Coordinate(item.Item2) || !Coordinate(item.Item3) || !Coordinate(item.Item4)) continue;
                valid.Add(item);
                if (valid.Count > Maximum) throw new InvalidOperationException("PoiLimit");
            }
            var confirmed = new HashSet<string>(valid.Where(row => Trader(row.Item1) && row.Item5).Select(
                row => row.Item1), StringComparer.Ordinal);
            return Array.AsReadOnly(valid.Where(row => !Trader(row.Item1) || row.Item5 ||
                !confirmed.Contains(row.Item1)).Distinct().ToArray());
        }
    }
}
