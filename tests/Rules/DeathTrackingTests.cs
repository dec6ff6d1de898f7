/*
 * Tests for three pure rule classes fed with client ids, item ids and times in seconds.
 * DeathSnapshots stages items before a death and confirms them once per death. DeathClaims records
 * which dead player claims each item until it is held or recovered. RecentDrops remembers, per
 * player, the items that player dropped in the last 60 seconds.
 */
using System.Collections.Generic;
using Xunit;

namespace LostAndFound.Tests;

public class DeathSnapshotsTests
{
    [Fact]
    public void StagingsWithinThreeSecondsMergeAndLaterOnesReplace()
    {
        var deaths = new DeathSnapshots();
        deaths.Stage(1, new ulong[] { 10 }, 10);
        deaths.Stage(1, new ulong[] { 11 }, 12);
        deaths.Stage(2, new ulong[] { 20 }, 10);
        deaths.Stage(2, new ulong[] { 21 }, 14);

        // Client 1's stagings are 2 s apart, so both items merge. Client 2's are 4 s apart, so the
        // later one replaces the earlier, and only 21 is confirmed at time 14.
        Assert.Equal(new ulong[] { 10, 11 }, Sorted(deaths.Confirm(1, new ulong[0], 12)));
        Assert.Equal(new ulong[] { 21 }, Sorted(deaths.Confirm(2, new ulong[0], 14)));
    }

    [Fact]
    public void ConfirmMergesStagingOnlyWithinThreeSeconds()
    {
        var deaths = new DeathSnapshots();
        deaths.Stage(1, new ulong[] { 10 }, 10);
        deaths.Stage(2, new ulong[] { 20 }, 10);

        // A Confirm 2 s after staging adds its own items to the staged ones. Four seconds after
        // staging, only the confirmed item counts.
        Assert.Equal(new ulong[] { 10, 12 }, Sorted(deaths.Confirm(1, new ulong[] { 12 }, 12)));
        Assert.Equal(new ulong[] { 22 }, Sorted(deaths.Confirm(2, new ulong[] { 22 }, 14)));
    }

    [Fact]
    public void ConfirmsOncePerDeathUntilRevived()
    {
        var deaths = new DeathSnapshots();
        Assert.NotNull(deaths.Confirm(1, new ulong[] { 10 }, 0));

        // A second Confirm for the same death gives null, not an empty set, until Revive is
        // called.
        Assert.Null(deaths.Confirm(1, new ulong[] { 10 }, 1));

        deaths.Revive(1);
        Assert.Equal(new ulong[] { 11 }, Sorted(deaths.Confirm(1, new ulong[] { 11 }, 2)));
    }

    [Fact]
    public void ObserveLivingStrikesItemFromOtherPlayersOnly()
    {
        var deaths = new DeathSnapshots();
        deaths.Stage(1, new ulong[] { 10, 11 }, 0);
        deaths.Stage(2, new ulong[] { 10 }, 0);

        // Holder 2 is seen alive with item 10. This strikes the item from client 1's staging but
        // not from the holder's own.
        deaths.ObserveLiving(10, holder: 2);

        Assert.Equal(new ulong[] { 11 }, Sorted(deaths.Confirm(1, new ulong[0], 0)));
        Assert.Equal(new ulong[] { 10 }, Sorted(deaths.Confirm(2, new ulong[0], 0)));
    }

    /// <summary>
    /// Confirm returns a HashSet, whose order is not defined, so results are sorted before
    /// comparing.
    /// </summary>
    static ulong[] Sorted(HashSet<ulong> items)
    {
        var list = new List<ulong>(items);
        list.Sort();
        return list.ToArray();
    }
}

public class DeathClaimsTests
{
    [Fact]
    public void LaterDeathOverwritesClaimOwner()
    {
        var claims = new DeathClaims();
        claims.MarkDeath(1, new ulong[] { 10 });
        claims.MarkDeath(2, new ulong[] { 10 });

        // Snapshot yields item-to-owner pairs. The second MarkDeath moved item 10 to owner 2
        // instead of adding a second claim.
        Assert.Equal(new[] { new KeyValuePair<ulong, ulong>(10, 2) }, claims.Snapshot());
    }

    [Fact]
    public void ObserveLivingAndRecoveredClearClaims()
    {
        var claims = new DeathClaims();
        claims.MarkDeath(1, new ulong[] { 10, 11, 12 });

        // Unlike DeathSnapshots, here a living holder clears the claim even when it is the claim's
        // own owner.
        claims.ObserveLiving(10, holder: 1);
        claims.Recovered(11);

        Assert.Equal(new[] { new KeyValuePair<ulong, ulong>(12, 1) }, claims.Snapshot());
    }

    [Fact]
    public void CanCollectNeedsClaimedNotHeldEligible()
    {
        var claims = new DeathClaims();
        claims.MarkDeath(1, new ulong[] { 10 });

        Assert.True(claims.CanCollect(10, held: false, eligible: true));
        Assert.False(claims.CanCollect(10, held: true, eligible: true));
        Assert.False(claims.CanCollect(10, held: false, eligible: false));
        // Item 99 was never claimed, so it cannot be collected even when it is free and eligible.
        Assert.False(claims.CanCollect(99, held: false, eligible: true));
    }

    [Fact]
    public void SnapshotIsACopy()
    {
        var claims = new DeathClaims();
        claims.MarkDeath(1, new ulong[] { 10, 11 });

        // The loop removes and adds claims while iterating. That only works if Snapshot returned a
        // separate array, not a view of the live claims.
        foreach (var claim in claims.Snapshot())
        {
            claims.Recovered(claim.Key);
            claims.MarkDeath(2, new[] { claim.Key + 100 });
        }

        // Items 10 and 11 are recovered and items 110 and 111 are added for owner 2, which leaves
        // two claims.
        Assert.Equal(2, claims.Snapshot().Length);
    }
}

public class RecentDropsTests
{
    [Fact]
    public void ListsDropsWithinSixtySecondsInclusive()
    {
        var drops = new RecentDrops();
        drops.Dropped(1, new ulong[] { 10 }, 100);

        Assert.Equal(new ulong[] { 10 }, drops.For(1, 100));
        // A drop stamped at 100 is still listed at exactly 160, so the 60 s window includes its
        // end.
        Assert.Equal(new ulong[] { 10 }, drops.For(1, 160));
        Assert.Empty(drops.For(1, 160.5));
    }

    [Fact]
    public void SkipsFutureStamps()
    {
        var drops = new RecentDrops();
        drops.Dropped(1, new ulong[] { 10 }, 100);

        // A query time earlier than the drop's stamp lists nothing.
        Assert.Empty(drops.For(1, 99));
    }

    [Fact]
    public void ListsOnlyTheLatestThrowersDrops()
    {
        var drops = new RecentDrops();
        drops.Dropped(1, new ulong[] { 10, 11 }, 100);
        // The same item dropped later by client 2 moves to client 2, so client 1 keeps only item
        // 10.
        drops.Dropped(2, new ulong[] { 11 }, 101);

        Assert.Equal(new ulong[] { 10 }, drops.For(1, 102));
        Assert.Equal(new ulong[] { 11 }, drops.For(2, 102));
    }

    [Fact]
    public void HeldRemovesDrop()
    {
        var drops = new RecentDrops();
        drops.Dropped(1, new ulong[] { 10, 11 }, 100);

        // Picking an item up removes it from its thrower's recent drops.
        drops.Held(10);

        Assert.Equal(new ulong[] { 11 }, drops.For(1, 100));
    }
}
