/*
 * Validates and serializes spawn requests and their replies in a binary layout led by format byte
 * 1, and cleans localized names for display and matching. Valid enforces the shape limits that
 * Encode and Decode share, and Supported adds catalog facts supplied by the caller. Both decoders
 * take a length-capped payload, read fields in wire order, validate again and reject trailing
 * bytes. DisplayName strips markup and control text and falls back to the prefab, while Fold
 * builds a form that ignores accents, case and separators.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalraRia.Hex
{
    public sealed class HexSpawnRequest
    {
        public HexSpawnKind Kind { get; }
        public string Prefab { get; }
        public int Amount { get; }
        public int Level { get; }
        public bool Tamed { get; }
        public bool Inventory { get; }

        public HexSpawnRequest(HexSpawnKind kind, string prefab, int amount, int level, bool tamed, bool inventory)
        {
            Kind = kind; Prefab = prefab; Amount = amount; Level = level; Tamed = tamed; Inventory = inventory;
        }
    }

    public sealed class HexSpawnReply
    {
        public string Receipt { get; }
        public int Created { get; }
        public bool Partial { get; }

        public HexSpawnReply(string receipt, int created, bool partial)
        { Receipt = receipt; Created = created; Partial = partial; }
    }

    public static class HexSpawnData
    {
        public const string OperationId = "cyribex.hex.spawn";
        public const string AuditCapability = "cyribex.thing.hex_spawn_audit";
        public static readonly Version Version = new Version(1, 0);
        public const int MaxAmount = 9999, MaxCreatureLevel = 100;

        /// <summary>
        /// Removes opening and closing rich-text tags with the listed names, in any case and with
        /// or without a value. For example, &lt;color=red&gt; and &lt;/b&gt; match, but
        /// &lt;bold&gt; does not, because the name must end at =, whitespace or &gt;.
        /// </summary>
        private static readonly Regex Markup =
            new Regex(@"</?(?:color|b|i|u|s|size|material|quad|sprite|link|mark|align|alpha|font|style|rotate|sup|sub|nobr|noparse|cspace|mspace|pos|space|indent|margin|line-height|line-indent|lowercase|uppercase|smallcaps|voffset|width|gradient|page)(?:[=\s][^<>]*)?>",
                RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a whole string that is a single $-prefixed or bracketed token of letters,
        /// digits, underscores and dots, which DisplayName treats as a leftover key.
        /// </summary>
        private static readonly Regex Unresolved =
            new Regex(@"^(?:\$[A-Za-z0-9_.]+|\[[A-Za-z0-9_.]+\])$",
                RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static bool PrefabValid(string prefab)
        {
            // A prefab that is blank, longer than 160 characters or contains any control character
            // is invalid.
            return !string.IsNullOrWhiteSpace(prefab) && prefab.Length <= 160
                && prefab.All(c => !char.IsControl(c));
        }

        public static bool Valid(HexSpawnRequest request)
        {
            // Items may not be tamed, have no level cap here and may go to inventory; creatures
            // are capped at level 100 and never go to inventory.
            return request != null && Enum.IsDefined(typeof(HexSpawnKind), request.Kind)
                && PrefabValid(request.Prefab) && request.Amount >= 1 && request.Amount <= MaxAmount
                && request.Level >= 1
                && (request.Kind == HexSpawnKind.Item
                    ? !request.Tamed
                    : request.Level <= MaxCreatureLevel && !request.Inventory);
        }

        /// The client owns catalog and quality facts. Validation before send is
        /// for diagnostics; the authority repeats every policy check.
        public static bool Supported(HexSpawnRequest request, int itemMaxQuality, bool tameable)
        {
            // Adds catalog limits: an item's level may not exceed the supplied maximum quality,
            // and a creature may be tamed only when it is tameable.
            return Valid(request) && (request.Kind == HexSpawnKind.Item
                ? request.Level <= itemMaxQuality : !request.Tamed || tameable);
        }

        private static bool Flag(BinaryReader reader)
        {
            byte value = reader.ReadByte();
            // Only 0 and 1 are accepted, which is stricter than ReadBoolean, since that would take
            // any nonzero byte.
            if (value > 1) throw new FormatException("Invalid spawn flag.");
            return value == 1;
        }

        private static BinaryReader Reader(byte[] bytes, int maximum)
        {
            // The payload needs at least a format byte plus one more byte, and may be no longer
            // than the caller's cap.
            if (bytes == null || bytes.Length < 2 || bytes.Length > maximum)
                throw new FormatException("Invalid spawn payload length.");
            // The UTF-8 decoder throws on invalid byte sequences, so malformed prefab or receipt
            // text fails the decode.
            var reader = new BinaryReader(new MemoryStream(bytes, false), new UTF8Encoding(false, true));
            // The reader is disposed here because it is not yet inside the caller's using block.
            if (reader.ReadByte() != 1) { reader.Dispose(); throw new FormatException("Invalid spawn format."); }
            return reader;
        }

        public static byte[] Encode(HexSpawnRequest request)
        {
            if (!Valid(request)) throw new ArgumentException("Invalid spawn request.");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // Layout: format 1, kind byte, length-prefixed UTF-8 prefab, Int32 amount, Int32
                // level, then tamed and inventory bytes; for example, prefab Wood gives
                // 1+1+5+4+4+1+1 = 17 bytes.
                writer.Write((byte)1);
                writer.Write((byte)request.Kind);
                writer.Write(request.Prefab);
                writer.Write(request.Amount);
                writer.Write(request.Level);
                writer.Write(request.Tamed);
                writer.Write(request.Inventory);
                return stream.ToArray();
            }
        }

        public static HexSpawnRequest Decode(byte[] bytes)
        {
            using (var reader = Reader(bytes, 1024))
            {
                // C# evaluates arguments left to right, so the fields are read in wire order.
                var request = new HexSpawnRequest((HexSpawnKind)reader.ReadByte(), reader.ReadString(),
                    reader.ReadInt32(), reader.ReadInt32(), Flag(reader), Flag(reader));
                // Any byte left after the last flag makes the payload invalid, and so does failing
                // the same Valid check that Encode applies.
                if (!Valid(request) || reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new FormatException("Invalid spawn request.");
                return request;
            }
        }

        private static bool Valid(HexSpawnReply reply)
        {
            // The receipt must be a GUID written as 32 hex digits without hyphens, and Created
            // must lie between 0 and MaxAmount.
            return reply != null && Guid.TryParseExact(reply.Receipt, "N", out _)
                && reply.Created >= 0 && reply.Created <= MaxAmount;
        }

        public static byte[] Encode(HexSpawnReply reply)
        {
            if (!Valid(reply)) throw new ArgumentException("Invalid spawn reply.");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write((byte)1);
                writer.Write(reply.Receipt);
                writer.Write(reply.Created);
                writer.Write(reply.Partial);
                return stream.ToArray();
            }
        }

        public static HexSpawnReply DecodeReply(byte[] bytes)
        {
            // A valid reply is 1 + 33 + 4 + 1 = 39 bytes, well under this 128-byte cap.
            using (var reader = Reader(bytes, 128))
            {
                var reply = new HexSpawnReply(reader.ReadString(), reader.ReadInt32(), Flag(reader));
                if (!Valid(reply) || reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new FormatException("Invalid spawn reply.");
                return reply;
            }
        }

        /// The client localizes names. Retain only complete ordinary text; keys,
        /// fragments, markup, and controls are discarded before catalog use.
        public static string DisplayName(string localized, string prefab)
        {
            // Null is treated as empty, which ends in the prefab fallback.
            string plain = Markup.Replace(localized ?? "", "");
            StringBuilder text = new StringBuilder(plain.Length);
            foreach (char c in plain)
                text.Append(char.IsControl(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format
                    ? ' ' : c);
            string display = Regex.Replace(text.ToString(), @"\s+", " ").Trim();
            // Falls back to the prefab when nothing is left or the text is only a leftover key;
            // for example, "<b>Iron  Axe</b>" becomes "Iron Axe".
            return display.Length == 0 || Unresolved.IsMatch(display) ? prefab : display;
        }

        public static string Fold(string value)
        {
            var result = new StringBuilder();
            // FormD splits each accented letter into a base letter plus a combining mark, so the
            // marks can then be dropped.
            string formed = (value ?? "").Normalize(NormalizationForm.FormD);
            foreach (char c in formed)
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
                // Drops combining marks, whitespace, underscores and hyphens and upper-cases the
                // rest; for example, "Café_table" and "cafe table" both give CAFETABLE.
                if (category != UnicodeCategory.NonSpacingMark && !char.IsWhiteSpace(c)
                    && c != '_' && c != '-') result.Append(char.ToUpperInvariant(c));
            }
            return result.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
