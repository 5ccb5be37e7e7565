/*
 * Exercises the pure rules of the core part with fixed inputs and worked numbers. Geometry tests
 * split a square cell or a triangle into covered and open regions and compare polygon area sums
 * with closed-form areas. Owner tests trace how targets are deduplicated, counted and batched, and
 * how a tally of batch results becomes a reply or turns uncertain. The rest pin a day-clock
 * offset, import key mappings, spawn request limits and name folding, hotkey value switching,
 * point-of-interest row selection, tool access and skill levels, mostly as theories whose rows
 * each change one input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Hex;
using static ZalraRia.Hex.SpawnProtectionGeometry;

// Plain rules of the core part: geometry, owner planning, clocks, import mapping, spawn checks,
// hotkeys, points of interest, tool access and skill levels.
public class CoreRulesTests
{
    /// <summary>
    /// Sums the polygon areas of covered and of open regions separately; their total equals the
    /// cell only if the regions neither overlap nor leave gaps.
    /// </summary>
    static (double Covered, double Open) Areas(IReadOnlyList<Region> regions) =>
        (regions.Where(r => r.Covered).Sum(r => Area(r.Points)), regions.Where(r => !r.Covered).Sum(r => Area(r.Points)));

    [Fact]
    public void SquareRegionsCoverTheCellExactlyOnce()
    {
        // The total of 100 shows a 10 by 10 cell from the origin. The covered area is the quarter
        // circle 16π/4 ≈ 12.57, and the 0.05 tolerance allows for arcs being drawn as polygon
        // edges.
        var (covered, open) = Areas(Partition(0, 0, 10, new[] { new Circle(0, 0, 4), new Circle(1, 1, 2) }));
        Assert.Equal(100, covered + open, 1e-6);
        // Only the quarter of the first circle inside the cell is covered; the second lies within it.
        Assert.Equal(Math.PI * 16 / 4, covered, 0.05);
    }

    [Fact]
    public void TriangleRegionsCoverTheCellExactlyOnceInEitherWinding()
    {
        Point a = new Point(0, 0), b = new Point(10, 0), c = new Point(0, 10);
        var circles = new[] { new Circle(0, 0, 3) };
        // Both vertex orders must give the same split: 50 for the right triangle, and 9π/4 ≈ 7.07
        // for the quarter circle at its right-angle corner.
        foreach (var regions in new[] { PartitionTriangle(a, b, c, circles), PartitionTriangle(a, c, b, circles) })
        {
            var (covered, open) = Areas(regions);
            Assert.Equal(50, covered + open, 1e-6);
            Assert.Equal(Math.PI * 9 / 4, covered, 0.05);
        }
    }

    [Fact]
    public void TriangleHeightInterpolatesThePlaneThroughItsCorners()
    {
        // Heights follow h = 2x + 3z + 1.
        Point a = new Point(0, 0), b = new Point(4, 0), c = new Point(0, 4);
        // Corner heights 1, 9 and 13 fit the plane, so at (1,1) the result is 2 + 3 + 1 = 6, and a
        // corner returns its own height.
        Assert.Equal(6, TriangleHeight(new Point(1, 1), a, 1, b, 9, c, 13), 1e-9);
        Assert.Equal(9, TriangleHeight(b, a, 1, b, 9, c, 13), 1e-9);
        // a, b and (8,0) lie on one line, so the triangle is degenerate and the call throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => TriangleHeight(a, a, 1, b, 9, new Point(8, 0), 1));
    }

    /// <summary>
    /// Target with the given owner and a HexTargetId whose first part is always 1, so ids differ
    /// only by the second number.
    /// </summary>
    static HexOwnedTarget T(long owner, uint id) => new HexOwnedTarget(owner, new HexTargetId(1, id));

    [Fact]
    public void PlannerDedupesCountsUnownedAndBatchesPerOwner()
    {
        // Id 1 is repeated and id 4 appears first with owner 0, then with owner 3.
        var targets = new[] { T(1, 1), T(2, 2), T(1, 3), T(1, 1), T(0, 4), T(3, 4), T(1, 5) };
        // With limit 10 and batch size 2 there are 4 owned targets and 1 unowned. Owner 1's ids 1,
        // 3 and 5 split into "1,3" and "5", owner 2 gets one batch, and owner 3 gets none because
        // id 4 counted as unowned.
        var plan = HexOwnerPlanner.Plan(targets, 10, 2);
        Assert.Equal((4, 1, false), (plan.Targets, plan.Unowned, plan.OverLimit));
        Assert.Equal(new[] { "1:1,3", "1:5", "2:2" },
            plan.Batches.Select(batch => batch.Owner + ":" + string.Join(",", batch.Ids.Select(id => id.Id))));
        // The same 4 targets exceed a limit of 3, so the plan is marked over the limit and carries
        // no batches.
        var over = HexOwnerPlanner.Plan(targets, 3, 2);
        Assert.Equal((4, true), (over.Targets, over.OverLimit));
        Assert.Empty(over.Batches);
    }

    [Fact]
    public void TallyCountsRefusedBatchesAsSkipped()
    {
        var tally = new HexOwnerTally(5);
        tally.Record(2, HexBatchState.Completed, new HexOwnerReply(1, 1));
        tally.Record(3, HexBatchState.Refused, default);
        // Submitted is the 1 applied. Skipped is 4: the 1 the reply skipped plus all 3 targets of
        // the refused batch.
        Assert.Equal((5, 1, 4), (tally.Reply.Targets, tally.Reply.Submitted, tally.Reply.Skipped));
    }

    /// <summary>
    /// Each row breaks the tally a different way: an Unknown state; a reply whose 1 applied does
    /// not cover a batch of 2; a batch of 6 against only 5 targets; and an empty refused batch.
    /// </summary>
    [Theory]
    [InlineData(2, HexBatchState.Unknown, 0, 0)]
    [InlineData(2, HexBatchState.Completed, 1, 0)]
    [InlineData(6, HexBatchState.Completed, 6, 0)]
    [InlineData(0, HexBatchState.Refused, 0, 0)]
    public void TallyTurnsUncertain(int size, HexBatchState state, int applied, int skipped)
    {
        var tally = new HexOwnerTally(5);
        tally.Record(size, state, new HexOwnerReply(applied, skipped));
        Assert.True(tally.Uncertain);
        // Once uncertain, the tally gives no reply and throws instead.
        Assert.Throws<InvalidOperationException>(() => tally.Reply);
    }

    [Fact]
    public void ClockOffsetsFreezesAndWraps()
    {
        var clock = new LocalClock();
        // The second argument is minutes of a 1440-minute day, so 1080 is 0.75. The offset becomes
        // 0.55, native 0.3 gives 0.85, and native 0.5 gives 1.05, which wraps to 0.05.
        Assert.Equal(0.75f, clock.Resolve(0.2f, 1080, false), 5);
        Assert.Equal(0.85f, clock.Resolve(0.3f, 1080, false), 5);
        Assert.Equal(0.05f, clock.Resolve(0.5f, 1080, false), 5);
        // While frozen, the target 0.75 is returned whatever the native time.
        Assert.Equal(0.75f, clock.Resolve(0.6f, 1080, true), 5);
        Assert.Equal(0.75f, clock.Resolve(0.7f, 1080, true), 5);
        // Leaving the freeze takes a fresh offset from the current native time.
        Assert.Equal(0.75f, clock.Resolve(0.9f, 1080, false), 5);
    }

    [Fact]
    public void ClockOutOfRangeReturnsNativeAndForgetsTheOffset()
    {
        var clock = new LocalClock();
        clock.Resolve(0.2f, 720, false);
        // 1440 is out of range, so the native time comes back unchanged and the 0.3 offset is
        // dropped. The next call therefore gives 0.4 + 0.1 = 0.5, not 0.4 + 0.3.
        Assert.Equal(0.3f, clock.Resolve(0.3f, 1440, false));
        Assert.Equal(0.5f, clock.Resolve(0.4f, 720, false), 5);
        Assert.True(float.IsNaN(clock.Resolve(float.NaN, 720, false)));
        // NaN also drops the offset: a kept 0.1 would have turned 0.9 into a wrapped 0.0, but a
        // fresh offset gives 0.5.
        Assert.Equal(0.5f, clock.Resolve(0.9f, 720, false), 5);
    }

    /// <summary>
    /// Mappings are per source, so a key mapped under one source is null under another. Targets
    /// come back as plain setting names, as names prefixed with hotkey:, action: or preference:, or
    /// for the guard source as a section.key of another config; null means the key is not imported.
    /// </summary>
    [Theory]
    [InlineData("vat", "General.Toggle menu", "menu")]
    [InlineData("vat", "Hotkeys.GodMode", "hotkey:god_mode")]
    [InlineData("vat", "Hotkeys.QuickHeal", "action:heal")]
    [InlineData("vat", "Hotkeys.NoBuildCost", null)]
    [InlineData("as", "General.ClearItemCheatFlags", "preference:clear_inventory_marks")]
    [InlineData("as", "Hotkeys.GodMode", null)]
    [InlineData("as-guard", "General.ResyncKey", "Achievements.ResyncKey")]
    [InlineData("as-guard", "General.EnableAchievements", null)]
    public void ImportTargets(string source, string key, string? expected)
    {
        Assert.Equal(expected, HexSourceImport.Target(source, key));
    }

    /// <summary>
    /// A referral matches the full section.key, so the same name under another section gives null.
    /// </summary>
    [Theory]
    [InlineData("Hotkeys.MapTeleport", "Wayfarer")]
    [InlineData("Automatic resets.Daily", "Delve")]
    [InlineData("General.MapTeleport", null)]
    public void ImportReferrals(string key, string? expected)
    {
        Assert.Equal(expected, HexSourceImport.Referral(key));
    }

    /// <summary>
    /// A dotted path yields its last part in lower snake case, and a key already in that form
    /// passes unchanged. A dotted key mixing capitals and underscores gives null.
    /// </summary>
    [Theory]
    [InlineData("Cheats.Toggles.GhostMode", "ghost_mode")]
    [InlineData("walk_speed", "walk_speed")]
    [InlineData("Cheats.Walk_Speed", null)]
    public void ImportPresetKeys(string key, string? expected)
    {
        Assert.Equal(expected, HexSourceImport.PresetKey(key));
    }

    /// <summary>
    /// Rows pin the limits. An amount runs from 1 to 9999 and a level must be at least 1. Creatures
    /// stop at level 100, while items accept 200. Only creatures may be tamed and only items may go
    /// to the inventory. Prefabs that are blank or contain a newline are refused, as is an
    /// undefined kind.
    /// </summary>
    [Theory]
    [InlineData(HexSpawnKind.Item, "Wood", 1, 200, false, true, true)]
    [InlineData(HexSpawnKind.Creature, "Boar", 9999, 100, true, false, true)]
    [InlineData(HexSpawnKind.Item, "Wood", 1, 1, true, false, false)]
    [InlineData(HexSpawnKind.Creature, "Boar", 1, 1, false, true, false)]
    [InlineData(HexSpawnKind.Creature, "Boar", 1, 101, false, false, false)]
    [InlineData(HexSpawnKind.Item, "Wood", 0, 1, false, false, false)]
    [InlineData(HexSpawnKind.Item, "Wood", 10000, 1, false, false, false)]
    [InlineData(HexSpawnKind.Item, "Wood", 1, 0, false, false, false)]
    [InlineData(HexSpawnKind.Item, " ", 1, 1, false, false, false)]
    [InlineData(HexSpawnKind.Item, "Wo\nod", 1, 1, false, false, false)]
    [InlineData((HexSpawnKind)2, "Wood", 1, 1, false, false, false)]
    public void SpawnRequestValidity(HexSpawnKind kind, string prefab, int amount, int level, bool tamed,
        bool inventory, bool valid)
    {
        Assert.Equal(valid, HexSpawnData.Valid(new HexSpawnRequest(kind, prefab, amount, level, tamed, inventory)));
    }

    [Fact]
    public void SpawnPrefabLengthIsBounded()
    {
        // 160 characters is the longest prefab name accepted.
        Assert.False(HexSpawnData.PrefabValid(new string('a', 161)));
        Assert.True(HexSpawnData.PrefabValid(new string('a', 160)));
    }

    /// <summary>
    /// An item's level may not exceed the given quality (3 passes, 4 fails), and a tamed creature
    /// needs the tameable flag while an untamed one does not.
    /// </summary>
    [Theory]
    [InlineData(HexSpawnKind.Item, 3, false, 3, false, true)]
    [InlineData(HexSpawnKind.Item, 4, false, 3, false, false)]
    [InlineData(HexSpawnKind.Creature, 1, true, 0, true, true)]
    [InlineData(HexSpawnKind.Creature, 1, true, 0, false, false)]
    [InlineData(HexSpawnKind.Creature, 1, false, 0, false, true)]
    public void SpawnRequestSupport(HexSpawnKind kind, int level, bool tamed, int quality, bool tameable, bool supported)
    {
        Assert.Equal(supported, HexSpawnData.Supported(new HexSpawnRequest(kind, "X", 1, level, tamed, false), quality, tameable));
    }

    /// <summary>
    /// Rich text tags are stripped whatever the case of their names. Runs of whitespace, tabs and
    /// newlines collapse to one space, zero-width spaces go, and the result is trimmed. A $ token,
    /// a bracketed token, text left empty or null all fall back to the given prefab name.
    /// </summary>
    [Theory]
    [InlineData("<color=#f00>Bronze</COLOR>  <b>Axe</b>", "Bronze Axe")]
    [InlineData("Bronze\tAxe\u200B\n", "Bronze Axe")]
    [InlineData("$item_axe", "AxeBronze")]
    [InlineData("[item_axe]", "AxeBronze")]
    [InlineData("<i></i> ", "AxeBronze")]
    [InlineData(null, "AxeBronze")]
    public void DisplayNameKeepsOnlyPlainText(string? localized, string expected)
    {
        Assert.Equal(expected, HexSpawnData.DisplayName(localized, "AxeBronze"));
    }

    [Fact]
    public void FoldIgnoresCaseAccentsAndSeparators()
    {
        // Folding upper-cases, strips accents and drops spaces, underscores and hyphens, so
        // differently written names compare equal.
        Assert.Equal("BRONZEAXE", HexSpawnData.Fold("Bronze_Axe"));
        Assert.Equal(HexSpawnData.Fold("bronze -axe"), HexSpawnData.Fold("Bronze_Axe"));
        Assert.Equal("CREMEBRULEE", HexSpawnData.Fold("Crème brûlée"));
    }

    [Fact]
    public void HotkeyValuesFlipBoolsAndSwitchIntsWithTheRememberedValue()
    {
        var values = new HexHotkeyValues();
        // A bool simply flips.
        Assert.True(values.Next("fly", false, false, out object next));
        Assert.Equal(true, next);
        // An int at its default with nothing remembered has nowhere to switch, so the call returns
        // false.
        Assert.False(values.Next("speed", 100, 100, out next));
        // Away from the default (150), the call returns the default and remembers 150, so the next
        // call at the default switches back to 150; strings are not handled.
        Assert.True(values.Next("speed", 150, 100, out next));
        Assert.Equal(100, next);
        Assert.True(values.Next("speed", 100, 100, out next));
        Assert.Equal(150, next);
        Assert.False(values.Next("name", "a", "b", out next));
    }

    /// <summary>
    /// Point-of-interest row with the x position set and the other two floats at 0.
    /// </summary>
    static Tuple<string, float, float, float, bool> Row(string name, float x, bool confirmed = false) =>
        Tuple.Create(name, x, 0f, 0f, confirmed);

    [Fact]
    public void PoiSelectDropsInvalidRowsAndPrefersConfirmedTraders()
    {
        // The result keeps input order. It drops an exact duplicate, an unknown name, a coordinate
        // of 20001, a NaN coordinate and a null row. An unconfirmed trader row is dropped when a
        // confirmed row of that name exists, while two unconfirmed Hildir_camp rows at different
        // places both stay.
        var rows = HexPoiRows.Select(new[]
        {
            Row("Eikthyrnir", 1), Row("Eikthyrnir", 1), Row("Unknown", 1), Row("GDKing", 20001),
            Row("GDKing", float.NaN), null, Row("Vendor_BlackForest", 2), Row("Vendor_BlackForest", 3, true),
            Row("Hildir_camp", 4), Row("Hildir_camp", 5)
        });
        Assert.Equal(new[] { Row("Eikthyrnir", 1), Row("Vendor_BlackForest", 3, true), Row("Hildir_camp", 4), Row("Hildir_camp", 5) }, rows);
    }

    [Fact]
    public void PoiSelectThrowsAboveTheLimitOfValidRows()
    {
        // An extra invalid row is simply dropped at the maximum, but one more valid row, at x = -1
        // so it is no duplicate, throws; the limit counts valid rows only.
        var valid = Enumerable.Range(0, HexPoiRows.Maximum).Select(i => Row("Bonemass", i)).ToList();
        Assert.Equal(HexPoiRows.Maximum, HexPoiRows.Select(valid.Concat(new[] { Row("Unknown", 0) })).Count);
        Assert.Throws<InvalidOperationException>(() => HexPoiRows.Select(valid.Concat(new[] { Row("Bonemass", -1) })));
    }

    /// <summary>
    /// The first two rows differ only in fullAdmin, which flips the outcome. The last row shows
    /// that with adminRequired false the tool is allowed with neither full admin nor a grant.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, false, true, false)]
    [InlineData(true, false, true, false, true, true)]
    [InlineData(true, false, false, true, true, false)]
    [InlineData(false, true, false, true, true, true)]
    [InlineData(false, true, false, false, true, false)]
    [InlineData(false, false, true, false, false, true)]
    public void ToolAccess(bool fullAdmin, bool granted, bool mischief, bool notAdmin, bool adminRequired, bool allowed)
    {
        Assert.Equal(allowed, HexToolAccess.Allows(fullAdmin, granted, mischief, notAdmin, adminRequired));
    }

    [Theory]
    [InlineData(50.5f, 50f, 0.5)]
    [InlineData(100f, 100f, 0)]
    public void SkillLevelKeepsTheFractionAsProgress(float level, float whole, double fraction)
    {
        // The whole part becomes the level and the fraction becomes accumulator progress toward
        // the next level. For 50.5 that is 0.5 × (51^1.5 × 0.5 + 0.5) ≈ 0.5 × 182.6 ≈ 91.3, and a
        // whole level leaves 0.
        var progress = SkillMath.SetLevel(level);
        Assert.Equal(whole, progress.Level);
        Assert.Equal(fraction * (Math.Pow(whole + 1, 1.5) * 0.5 + 0.5), progress.Accumulator, 1e-3);
    }
}
