/*
 * Pins the Ghost Mode rules with plain cases that need no host. A request is answered by a fixed
 * precedence of checks. GhostRequester paces and retries sends for one key and stamp, and
 * GhostPublisher spaces sends and backs off per peer and revision. GhostVanillaGrace waits out a
 * grace period before blocking, GhostRegistry moves its revision only on real changes, and
 * GhostView keeps one set per generation. Each object is built fresh and fed explicit clock values
 * in seconds, so every threshold can be read straight off the asserted times.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Hex.Ghost;

// Ghost Mode rules: decision, request pacing, set publishing, vanilla grace, registry and view.
public class CoreGhostTests
{
    /// <summary>
    /// Shared key that stands in the request facts and as a registry and view entry; later asserts
    /// compare keys to it by value, as in key != Me and array equality.
    /// </summary>
    static readonly GhostKey Me = new GhostKey(5, 1);

    /// <summary>
    /// Request facts for Me, with only wish, stamp and confirmed varying; the leading 1 is the same
    /// in every call.
    /// </summary>
    static GhostRequestFacts Facts(bool wish, string stamp = "a", bool confirmed = false) =>
        new GhostRequestFacts(1, Me, wish, confirmed, stamp);

    /// <summary>
    /// Each row clears one more condition, so the first failing check wins. Inactive refuses even
    /// Off, and a missing character comes next. Off then succeeds whatever allowed, capacity and
    /// vanilla say. For On the order is Denied, then Vanilla (capacity is also false there), then
    /// Capacity, and only all five true gives Confirmed.
    /// </summary>
    [Theory]
    [InlineData(GhostVerb.On, false, false, false, false, true, GhostState.Refused, GhostReason.Inactive)]
    [InlineData(GhostVerb.Off, true, false, true, true, false, GhostState.Refused, GhostReason.Character)]
    [InlineData(GhostVerb.Off, true, true, false, false, true, GhostState.Off, GhostReason.None)]
    [InlineData(GhostVerb.On, true, true, false, false, true, GhostState.Refused, GhostReason.Denied)]
    [InlineData(GhostVerb.On, true, true, true, false, true, GhostState.Refused, GhostReason.Vanilla)]
    [InlineData(GhostVerb.On, true, true, true, false, false, GhostState.Refused, GhostReason.Capacity)]
    [InlineData(GhostVerb.On, true, true, true, true, false, GhostState.Confirmed, GhostReason.None)]
    public void DecisionFollowsPrecedence(GhostVerb verb, bool active, bool character, bool allowed,
        bool capacity, bool vanilla, GhostState state, GhostReason reason)
    {
        // A freshly built GhostAnswer must equal the result, so state and reason are compared by
        // value.
        Assert.Equal(new GhostAnswer(state, reason), GhostDecision.Decide(verb, active, character, allowed, capacity, vanilla));
    }

    [Fact]
    public void RequesterSpacesSendsAndIgnoresAnswersForAStaleKey()
    {
        var requester = new GhostRequester();
        // A default key never produces a send, even while On is wished.
        Assert.Null(requester.Next(0, new GhostRequestFacts(1, default, true, false, "a")));
        Assert.Equal(GhostVerb.On, requester.Next(0, Facts(true)));
        // With the first request still out, a second call 0.1 s later sends nothing.
        Assert.Null(requester.Next(0.1, Facts(true)));
        // The stamp changed while the request was out, so its answer does not settle the new key.
        Assert.Null(requester.Next(0.2, Facts(true, "b")));
        // The success settles only stamp a, so stamp b still gets its own send below, but 0.9 is
        // still too early and 1.0 is not.
        requester.Completed(0.3, true);
        Assert.Null(requester.Next(0.9, Facts(true, "b")));
        Assert.Equal(GhostVerb.On, requester.Next(1.0, Facts(true, "b")));
    }

    [Fact]
    public void RequesterBacksOffAfterFailuresAndStopsAtMaxAttempts()
    {
        var requester = new GhostRequester();
        double now = 0;
        // Every failed send blocks a retry until exactly FailureDelay later; just before that the
        // requester stays silent.
        for (int i = 0; i < GhostRequester.MaxAttempts; i++)
        {
            Assert.Equal(GhostVerb.On, requester.Next(now, Facts(true)));
            requester.Completed(now, false);
            Assert.Null(requester.Next(now + GhostRequester.FailureDelay - 0.01, Facts(true)));
            now += GhostRequester.FailureDelay;
        }
        // After MaxAttempts failures On is never sent again for this wish, even 100 s later.
        Assert.Null(requester.Next(now + 100, Facts(true)));
        // Changing the wish to Off for a confirmed key is a new request, so the exhausted attempts
        // do not hold it back.
        Assert.Equal(GhostVerb.Off, requester.Next(now + 100, Facts(false, confirmed: true)));
    }

    [Fact]
    public void RequesterStopsOnceTheKeyIsAnsweredOrConfirmed()
    {
        var requester = new GhostRequester();
        Assert.Equal(GhostVerb.On, requester.Next(0, Facts(true)));
        requester.Completed(0.5, true);
        // Once the key is answered, the same wish is not resent even 50 s later.
        Assert.Null(requester.Next(50, Facts(true)));
        // A confirmed state that already matches the wish needs no send, even under a new stamp.
        Assert.Null(requester.Next(50, Facts(true, "b", confirmed: true)));
        Assert.Equal(GhostVerb.Off, requester.Next(50, Facts(false, "b", confirmed: true)));
    }

    [Fact]
    public void PublisherSendsOnlyNewRevisionsAfterSpacing()
    {
        var publisher = new GhostPublisher();
        // Revision 0 is never due, whatever the flag.
        Assert.False(publisher.Due("p", 0, true, 0));
        Assert.True(publisher.Due("p", 1, false, 0));
        publisher.Sent("p", 1, 0);
        // While revision 1 is still out, a newer revision waits, however much time has passed.
        Assert.False(publisher.Due("p", 2, false, 10));
        publisher.Delivered("p", 1);
        // A delivered revision is not resent.
        Assert.False(publisher.Due("p", 1, false, 10));
        // Spacing counts from the send at 0, so revision 2 becomes due only at Spacing.
        Assert.False(publisher.Due("p", 2, false, GhostPublisher.Spacing - 0.01));
        // After a delivery, a true flag does not hold the send back; for a peer with nothing
        // recorded it does, as the retain test shows.
        Assert.True(publisher.Due("p", 2, true, GhostPublisher.Spacing));
    }

    [Fact]
    public void PublisherBackoffDoublesUpToTheCap()
    {
        var publisher = new GhostPublisher();
        double now = 0;
        // The failure delay doubles from 2 s (2, 4, 8) until MaxBackoff, which then repeats; each
        // step checks 0.01 s before and exactly at the delay.
        foreach (double delay in new[] { 2.0, 4, 8, GhostPublisher.MaxBackoff, GhostPublisher.MaxBackoff })
        {
            publisher.Sent("p", 1, now);
            publisher.Failed("p", now);
            Assert.False(publisher.Due("p", 1, false, now + delay - 0.01));
            Assert.True(publisher.Due("p", 1, false, now + delay));
            now += delay;
        }
        publisher.Sent("p", 1, now);
        // A delivery resets the streak, so the next failure backs off only 2 s again.
        publisher.Delivered("p", 1);
        publisher.Failed("p", now);
        Assert.True(publisher.Due("p", 2, false, now + 2));
    }

    [Fact]
    public void PublisherForgetsPeersNotRetained()
    {
        var publisher = new GhostPublisher();
        publisher.Sent("p", 1, 0);
        publisher.Sent("q", 1, 0);
        // Retain drops every peer not listed, so p's outstanding send is forgotten while q's
        // remains.
        publisher.Retain(new[] { "q" });
        // Delivered for a forgotten peer restores nothing: p behaves as a new peer, not due with
        // the flag true and due with it false.
        publisher.Delivered("p", 1);
        Assert.False(publisher.Due("p", 1, true, 0));
        Assert.True(publisher.Due("p", 1, false, 0));
        // q still has its send at 0 outstanding, so it is not due.
        Assert.False(publisher.Due("q", 1, false, 0));
    }

    [Fact]
    public void VanillaGraceBlocksKnownVanillaOnlyAfterTheGracePeriod()
    {
        var grace = new GhostVanillaGrace();
        // Allow never blocks.
        Assert.False(grace.Blocks(GhostVanillaPolicy.Allow, false, true, 0));
        // Under Refuse, a false first flag blocks at once, with no grace.
        Assert.True(grace.Blocks(GhostVanillaPolicy.Refuse, false, false, 0));
        // With both flags true, the first call at 10 starts a 5 s grace, so blocking begins
        // exactly at 15.
        Assert.False(grace.Blocks(GhostVanillaPolicy.Refuse, true, true, 10));
        Assert.False(grace.Blocks(GhostVanillaPolicy.Refuse, true, true, 14.9));
        Assert.True(grace.Blocks(GhostVanillaPolicy.Refuse, true, true, 15));
        // A state that does not block restarts the full grace period.
        Assert.False(grace.Blocks(GhostVanillaPolicy.Refuse, true, false, 16));
        Assert.False(grace.Blocks(GhostVanillaPolicy.Refuse, true, true, 20));
        Assert.False(grace.Blocks(GhostVanillaPolicy.Refuse, true, true, 24.9));
        Assert.True(grace.Blocks(GhostVanillaPolicy.Refuse, true, true, 25));
    }

    [Fact]
    public void RegistryRevisionMovesOnlyOnChange()
    {
        var registry = new GhostRegistry();
        long revision = registry.Revision;
        // Checks the revision rose by exactly one or stayed put, then takes the current value as
        // the new baseline.
        void Moves(bool expected)
        {
            Assert.Equal(expected ? revision + 1 : revision, registry.Revision);
            revision = registry.Revision;
        }
        registry.Grant("a", Me); Moves(true);
        // Granting the same key to the same id is no change; a new key for that id, or the same
        // key under another id, is.
        registry.Grant("a", Me); Moves(false);
        registry.Grant("a", new GhostKey(5, 2)); Moves(true);
        registry.Grant("b", Me); Moves(true);
        registry.Grant("c", Me); Moves(true);
        // Me is held by both b and c but appears once in the snapshot.
        Assert.Equal(new[] { Me, new GhostKey(5, 2) }, registry.Snapshot());
        registry.Revoke("x"); Moves(false);
        // A predicate that keeps everything returns no removed ids and leaves the revision alone.
        Assert.Empty(registry.RetainWhere((id, key) => true)); Moves(false);
        // RetainWhere returns the ids it removed, in no fixed order, hence the sort.
        Assert.Equal(new[] { "b", "c" }, registry.RetainWhere((id, key) => key != Me).OrderBy(id => id));
        Moves(true);
        Assert.False(registry.Contains(Me));
        registry.Revoke("a"); Moves(true);
        // Clear on an empty registry is no change; with entries it moves the revision.
        registry.Clear(); Moves(false);
        registry.Grant("a", Me); Moves(true);
        registry.Clear(); Moves(true);
        Assert.Equal(0, registry.Count);
    }

    [Fact]
    public void RegistryAdmitsABoundedNumberOfPeers()
    {
        var registry = new GhostRegistry();
        // Fills every slot with distinct ids "0" to MaxPeers-1 and distinct keys.
        for (int i = 0; i < GhostRegistry.MaxPeers; i++) registry.Grant(i.ToString(), new GhostKey(1, (uint)i + 1));
        Assert.False(registry.CanAdmit("new"));
        // A known id can always be regranted, even when full, because it takes no new slot.
        Assert.True(registry.CanAdmit("0"));
        registry.Grant("0", Me);
        // Granting a new id while full throws, so callers must check CanAdmit first.
        Assert.Throws<InvalidOperationException>(() => registry.Grant("new", Me));
        registry.Revoke("1");
        Assert.True(registry.CanAdmit("new"));
    }

    [Fact]
    public void ViewKeepsTheNewestSetOfItsGeneration()
    {
        var view = new GhostView();
        view.Reset(3);
        Assert.True(view.Accept(3, 2, new[] { Me }));
        // An older or equal revision is rejected, and so is any other generation even at a higher
        // revision; none of these replaces the held set.
        Assert.False(view.Accept(3, 1, new GhostKey[0]));
        Assert.False(view.Accept(3, 2, new GhostKey[0]));
        Assert.False(view.Accept(4, 9, new GhostKey[0]));
        Assert.True(view.Contains(Me));
        view.Reset(4);
        // Reset empties the view, and the new generation accepts revision 0 as its first set.
        Assert.Equal(0, view.Count);
        Assert.True(view.Accept(4, 0, new GhostKey[0]));
    }
}
