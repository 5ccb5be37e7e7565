/*
 * Checks the binary wire formats of the spawn, kill, owner and ghost messages. Each codec first
 * round-trips a sample. DecodeRefuses then takes a valid payload from Valid, applies one fault
 * through Patch, and runs the decoder of the same name from Decoders, which must throw.
 * EncodeRefusals lists inputs the encoders must reject with ArgumentException; several match a
 * decode fault, so both sides refuse the same values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using ZalraRia.Hex;
using ZalraRia.Hex.Ghost;

// Wire formats of the core part: one round trip per codec, then every way a payload is refused.
public class CoreCodecTests
{
    /// <summary>
    /// 32 characters, the receipt length the spawnreply layout note relies on.
    /// </summary>
    static readonly string Receipt = new string('a', 32);

    [Fact]
    public void SpawnRoundTrip()
    {
        var request = HexSpawnData.Decode(HexSpawnData.Encode(
            new HexSpawnRequest(HexSpawnKind.Creature, "Boar", 3, 2, true, false)));
        Assert.Equal((HexSpawnKind.Creature, "Boar", 3, 2, true, false),
            (request.Kind, request.Prefab, request.Amount, request.Level, request.Tamed, request.Inventory));
        var reply = HexSpawnData.DecodeReply(HexSpawnData.Encode(new HexSpawnReply(Receipt, 7, true)));
        Assert.Equal((Receipt, 7, true), (reply.Receipt, reply.Created, reply.Partial));
    }

    [Fact]
    public void KillRoundTrip()
    {
        // 12.5 is exact in a float, so exact equality is safe here.
        Assert.Equal(12.5f, HexKillData.DecodeRequest(HexKillData.EncodeRequest(new HexAreaRequest(12.5f))).Radius);
        var reply = HexKillData.DecodeReply(HexKillData.EncodeReply(new HexKillReply(5, 3, 2)));
        Assert.Equal((5, 3, 2), (reply.Targets, reply.Submitted, reply.Skipped));
        Assert.True(HexKillData.DecodeEvent(HexKillData.EncodeEvent(true)));
    }

    [Fact]
    public void OwnerRoundTrip()
    {
        var command = HexOwnerData.Decode(HexOwnerData.Encode(Owner()));
        Assert.Equal((HexOwnerAction.Tame, 1f, 2f, 3f, 30f), (command.Action, command.X, command.Y, command.Z, command.Radius));
        Assert.Equal(new[] { new HexTargetId(9, 1), new HexTargetId(9, 2) }, command.Targets);
        var reply = HexOwnerData.DecodeReply(HexOwnerData.EncodeReply(new HexOwnerReply(2, 1)));
        Assert.Equal((2, 1), (reply.Applied, reply.Skipped));
    }

    [Fact]
    public void GhostRoundTrip()
    {
        // A negative first part must survive the round trip.
        var key = new GhostKey(-4, 9);
        Assert.Equal((GhostVerb.On, key), GhostWire.DecodeRequest(GhostWire.EncodeRequest(GhostVerb.On, key)));
        var refused = new GhostAnswer(GhostState.Refused, GhostReason.Capacity);
        Assert.Equal(refused, GhostWire.DecodeAnswer(GhostWire.EncodeAnswer(refused)));
        var set = GhostWire.DecodeSet(GhostWire.EncodeSet(6, new[] { key, new GhostKey(1, 1) }));
        Assert.Equal(6, set.Revision);
        Assert.Equal(new[] { key, new GhostKey(1, 1) }, set.Keys);
        // An empty set with revision 0 also round-trips.
        Assert.Empty(GhostWire.DecodeSet(GhostWire.EncodeSet(0, new GhostKey[0])).Keys);
        Assert.True(GhostWire.DecodeAck(GhostWire.EncodeAck()));
    }

    /// <summary>
    /// The two targets differ only in their second part; the duplicate-target cases elsewhere use
    /// an identical pair.
    /// </summary>
    static HexOwnerCommand Owner() => new HexOwnerCommand(HexOwnerAction.Tame, 1, 2, 3, 30,
        new[] { new HexTargetId(9, 1), new HexTargetId(9, 2) });

    /// <summary>
    /// Factories return a fresh payload on each call.
    /// </summary>
    static readonly Dictionary<string, Func<byte[]>> Valid = new Dictionary<string, Func<byte[]>>
    {
        // format 1, kind, "Wood" (length 4), amount at 7, level at 11, tamed at 15, inventory at 16
        ["spawn"] = () => HexSpawnData.Encode(new HexSpawnRequest(HexSpawnKind.Item, "Wood", 5, 1, false, false)),
        // format 1, receipt (length 32) at 2, created at 34, partial at 38
        ["spawnreply"] = () => HexSpawnData.Encode(new HexSpawnReply(Receipt, 3, false)),
        ["kill"] = () => HexKillData.EncodeRequest(new HexAreaRequest(30f)),
        ["killreply"] = () => HexKillData.EncodeReply(new HexKillReply(5, 3, 2)),
        ["event"] = () => HexKillData.EncodeEvent(true),
        // format 2, action, x y z at 2..13, radius at 14, count at 18, targets of 12 from 20
        ["owner"] = () => HexOwnerData.Encode(Owner()),
        ["ownerreply"] = () => HexOwnerData.EncodeReply(new HexOwnerReply(1, 1)),
        // format 1, verb, user at 2, id at 10
        ["request"] = () => GhostWire.EncodeRequest(GhostVerb.On, new GhostKey(0, 3)),
        ["answer"] = () => GhostWire.EncodeAnswer(new GhostAnswer(GhostState.Refused, GhostReason.Denied)),
        // format 3, revision at 1, count at 9, keys of 12 from 11
        ["set"] = () => GhostWire.EncodeSet(4, new[] { new GhostKey(0, 1), new GhostKey(1, 2) }),
        ["ack"] = GhostWire.EncodeAck,
    };

    /// <summary>
    /// Results are discarded; only whether a decoder throws matters.
    /// </summary>
    static readonly Dictionary<string, Action<byte[]>> Decoders = new Dictionary<string, Action<byte[]>>
    {
        ["spawn"] = b => HexSpawnData.Decode(b), ["spawnreply"] = b => HexSpawnData.DecodeReply(b),
        ["kill"] = b => HexKillData.DecodeRequest(b), ["killreply"] = b => HexKillData.DecodeReply(b),
        ["event"] = b => HexKillData.DecodeEvent(b),
        ["owner"] = b => HexOwnerData.Decode(b), ["ownerreply"] = b => HexOwnerData.DecodeReply(b),
        ["request"] = b => GhostWire.DecodeRequest(b), ["answer"] = b => GhostWire.DecodeAnswer(b),
        ["set"] = b => GhostWire.DecodeSet(b), ["ack"] = b => GhostWire.DecodeAck(b),
    };

    /// <summary>
    /// Faults: short, trailing, bN=v (byte), iN=v (Int32), lN=v (Int64), fN=v (float), cA>B:L (copy L bytes).
    /// </summary>
    static byte[] Patch(byte[] bytes, string fault)
    {
        // "short" drops the last byte and "trailing" appends one zero byte.
        if (fault == "short") return bytes.Take(bytes.Length - 1).ToArray();
        if (fault == "trailing") return bytes.Concat(new byte[] { 0 }).ToArray();
        // The original stays untouched, and the copy fault reads from it. For example, "c20>32:12"
        // copies the first 12-byte target (bytes 20–31) over the second (32–43), giving two
        // identical targets.
        var copy = (byte[])bytes.Clone();
        // The stream wraps the copy's own array, so writes land in it in place. BinaryWriter
        // writes little-endian, and the fixed-size stream cannot grow past the payload.
        var writer = new BinaryWriter(new MemoryStream(copy));
        if (fault[0] == 'c')
        {
            var parts = fault.Substring(1).Split('>', ':').Select(int.Parse).ToArray();
            Array.Copy(bytes, parts[0], copy, parts[1], parts[2]);
            return copy;
        }
        // "i34=-1" seeks to offset 34 and writes -1 as four bytes.
        var at = fault.Substring(1).Split('=');
        writer.Seek(int.Parse(at[0]), SeekOrigin.Begin);
        var value = at[1];
        switch (fault[0])
        {
            case 'b': writer.Write(byte.Parse(value)); break;
            case 'i': writer.Write(int.Parse(value)); break;
            case 'l': writer.Write(long.Parse(value)); break;
            // The invariant culture makes "NaN", "Infinity" and "1001" parse the same everywhere.
            // The default branch serves 'f'.
            default: writer.Write(float.Parse(value, CultureInfo.InvariantCulture)); break;
        }
        return copy;
    }

    /// <summary>
    /// Offsets follow the layout notes in Valid. For set, keys start at 11 and each key's id sits 8
    /// bytes in, so "i19=0" zeroes the first key's id, just as "i10=0" does in a request. "b15=1"
    /// sets tamed on an Item spawn, which the encoder refuses too.
    /// </summary>
    [Theory]
    [InlineData("spawn", "short"), InlineData("spawn", "trailing"), InlineData("spawn", "b0=2")]
    [InlineData("spawn", "b1=2"), InlineData("spawn", "i7=0"), InlineData("spawn", "b15=1"), InlineData("spawn", "b16=2")]
    [InlineData("spawnreply", "b2=122"), InlineData("spawnreply", "i34=-1")]
    [InlineData("kill", "short"), InlineData("kill", "trailing"), InlineData("kill", "b0=1"), InlineData("kill", "b1=2")]
    [InlineData("kill", "f2=NaN")]
    [InlineData("killreply", "i9=1"), InlineData("event", "b1=0")]
    [InlineData("owner", "short"), InlineData("owner", "trailing"), InlineData("owner", "b0=1"), InlineData("owner", "b1=3")]
    [InlineData("owner", "c20>32:12"), InlineData("owner", "f14=1001"), InlineData("owner", "f2=Infinity")]
    [InlineData("ownerreply", "i1=-1"), InlineData("ownerreply", "i5=64"), InlineData("ownerreply", "trailing")]
    [InlineData("request", "short"), InlineData("request", "trailing"), InlineData("request", "b0=2")]
    [InlineData("request", "b1=2"), InlineData("request", "i10=0")]
    [InlineData("answer", "short"), InlineData("answer", "b0=1"), InlineData("answer", "b1=3"), InlineData("answer", "b2=6")]
    [InlineData("answer", "b2=0"), InlineData("answer", "b1=1")]
    [InlineData("set", "short"), InlineData("set", "trailing"), InlineData("set", "b0=1"), InlineData("set", "l1=-1")]
    [InlineData("set", "c11>23:12"), InlineData("set", "i19=0")]
    [InlineData("ack", "trailing"), InlineData("ack", "b0=3")]
    public void DecodeRefuses(string codec, string fault)
    {
        // Record.Exception returns null when nothing is thrown, which fails the assert with the
        // codec and fault in the message.
        var bytes = Patch(Valid[codec](), fault);
        var error = Record.Exception(() => Decoders[codec](bytes));
        // A truncated spawn payload runs out of bytes inside BinaryReader.
        Assert.True(error is FormatException || codec.StartsWith("spawn") && error is EndOfStreamException,
            codec + " " + fault + ": " + error);
    }

    [Fact]
    public void GhostSetAboveRegistryBoundIsRefused()
    {
        // One key past the bound, all with distinct ids, so only the count can be at fault.
        var keys = Enumerable.Range(1, GhostRegistry.MaxPeers + 1).Select(i => new GhostKey(1, (uint)i)).ToArray();
        Assert.Throws<ArgumentException>(() => GhostWire.EncodeSet(1, keys));
        var bytes = GhostWire.EncodeSet(1, keys.Take(GhostRegistry.MaxPeers).ToArray());
        // Increments the byte at offset 9, where the count starts, then appends one more 12-byte
        // key with a nonzero last byte. The length then fits the larger count, so the decoder must
        // refuse because of the bound, not the size.
        bytes[9]++;
        bytes = bytes.Concat(new byte[12]).ToArray();
        bytes[bytes.Length - 1] = 1;
        Assert.Throws<FormatException>(() => GhostWire.DecodeSet(bytes));
    }

    /// <summary>
    /// Encoder counterparts of decode faults: a tamed item (spawn b15=1), a false event (event
    /// b1=0), verb 2 (request b1=2), a negative revision (set l1=-1), and duplicate targets or keys
    /// (the owner and set copy faults).
    /// </summary>
    public static IEnumerable<object[]> EncodeRefusals() => new[]
    {
        new object[] { (Action)(() => HexSpawnData.Encode(new HexSpawnRequest(HexSpawnKind.Item, "Wood", 1, 1, true, false))) },
        new object[] { (Action)(() => HexKillData.EncodeEvent(false)) },
        new object[] { (Action)(() => HexKillData.EncodeReply(new HexKillReply(3, 1, 1))) },
        new object[] { (Action)(() => HexOwnerData.Encode(new HexOwnerCommand(HexOwnerAction.Kill, 0, 0, 0, 30,
            new[] { new HexTargetId(1, 1), new HexTargetId(1, 1) }))) },
        new object[] { (Action)(() => GhostWire.EncodeRequest((GhostVerb)2, new GhostKey(1, 1))) },
        new object[] { (Action)(() => GhostWire.EncodeAnswer(new GhostAnswer(GhostState.Confirmed, GhostReason.Vanilla))) },
        new object[] { (Action)(() => GhostWire.EncodeSet(-1, new GhostKey[0])) },
        new object[] { (Action)(() => GhostWire.EncodeSet(1, new[] { new GhostKey(2, 2), new GhostKey(2, 2) })) },
    };

    [Theory, MemberData(nameof(EncodeRefusals))]
    public void EncodeRefusesWhatDecodeWould(Action encode)
    {
        // Assert.Throws demands exactly ArgumentException; a derived type such as
        // ArgumentNullException would fail.
        Assert.Throws<ArgumentException>(encode);
    }
}
