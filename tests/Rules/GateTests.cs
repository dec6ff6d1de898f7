/*
 * Tests the gates and small rule functions that decide whether a request, an emptying, a
 * collection or a save may happen. RequestGate tracks each client's last accepted sequence number
 * and time, taking a client, sequence, time and cooldown in seconds. ShipMotionGate keeps the
 * landing or takeoff that is underway until it has seen that move's end state. The rest are
 * stateless checks: late-death collection, held items, save commits, the contents lamp, the bin's
 * sound samples and the prefab hash.
 */
using Xunit;

namespace LostAndFound.Tests;

public class RequestGateTests
{
    [Fact]
    public void RefusesZeroSequenceAndNonFiniteTime()
    {
        var gate = new RequestGate();

        // Sequence 0 is refused outright, so a client's first accepted sequence is at least 1.
        Assert.False(gate.TryAccept(1, 0, 0, 1));
        Assert.False(gate.TryAccept(1, 1, double.NaN, 1));
        Assert.False(gate.TryAccept(1, 1, double.PositiveInfinity, 1));
        Assert.True(gate.TryAccept(1, 1, 0, 1));
    }

    [Fact]
    public void RefusesRepeatedOrLowerSequence()
    {
        var gate = new RequestGate();
        Assert.True(gate.TryAccept(1, 5, 0, 1));

        Assert.False(gate.TryAccept(1, 5, 10, 1));
        // After sequence 5, a repeat or a lower number is refused however much time has passed.
        Assert.False(gate.TryAccept(1, 4, 20, 1));
    }

    [Fact]
    public void RefusesWithinCooldown()
    {
        var gate = new RequestGate();
        Assert.True(gate.TryAccept(1, 1, 0, 1));

        Assert.False(gate.TryAccept(1, 2, 0.5, 1));
        // With a 1 s cooldown, 0.5 s is too soon and exactly 1.0 s is allowed. Sequence 3 may skip
        // the refused 2.
        Assert.True(gate.TryAccept(1, 3, 1.0, 1));
    }

    [Fact]
    public void RefusalLeavesStoredEntryUnchanged()
    {
        var gate = new RequestGate();
        Assert.True(gate.TryAccept(1, 5, 0, 1));
        // Sequence 6 at 0.5 s fails the cooldown, and sequence 3 at 10 fails the sequence check.
        Assert.False(gate.TryAccept(1, 6, 0.5, 1));
        Assert.False(gate.TryAccept(1, 3, 10, 1));

        // A stored refusal would leave time 0.5 or 10 (or sequence 6) behind and block this.
        Assert.True(gate.TryAccept(1, 6, 1.2, 1));
    }

    [Fact]
    public void RemoveLetsClientStartOver()
    {
        var gate = new RequestGate();
        Assert.True(gate.TryAccept(1, 5, 0, 1));
        Assert.True(gate.TryAccept(2, 5, 0, 1));

        gate.Remove(1);

        // Remove clears only client 1, which may start again at sequence 1. Client 2 still refuses
        // its repeated 5.
        Assert.True(gate.TryAccept(1, 1, 0, 1));
        Assert.False(gate.TryAccept(2, 5, 10, 1));
    }
}

public class ShipMotionGateTests
{
    [Fact]
    public void LandingBlocksUntilSeenLandedOutOfOrbit()
    {
        var gate = new ShipMotionGate();
        gate.BeginLanding();

        Assert.False(gate.CanEmpty(inOrbit: true, landed: false, leaving: false, travelling: false));
        // During a landing, being in orbit, even when also marked as landed, keeps emptying
        // blocked.
        Assert.False(gate.CanEmpty(inOrbit: true, landed: true, leaving: false, travelling: false));
        // Landed and out of orbit is the end state of a landing.
        Assert.True(gate.CanEmpty(inOrbit: false, landed: true, leaving: false, travelling: false));
        // Once the landed state has been seen, the landing is over, so orbit-not-landed passes
        // again. The gate's answer depends on which states it has already been shown.
        Assert.True(gate.CanEmpty(inOrbit: true, landed: false, leaving: false, travelling: false));
    }

    [Fact]
    public void TakeoffBlocksUntilSeenInOrbitNotLanded()
    {
        var gate = new ShipMotionGate();
        gate.BeginTakeoff();

        // During a takeoff, being landed blocks emptying until orbit-and-not-landed has been seen.
        Assert.False(gate.CanEmpty(inOrbit: false, landed: true, leaving: false, travelling: false));
        Assert.False(gate.CanEmpty(inOrbit: true, landed: true, leaving: false, travelling: false));
        Assert.True(gate.CanEmpty(inOrbit: true, landed: false, leaving: false, travelling: false));
        // After that, the landed state is accepted again because the takeoff is over.
        Assert.True(gate.CanEmpty(inOrbit: false, landed: true, leaving: false, travelling: false));
    }

    [Fact]
    public void LeavingOrTravellingAlwaysBlocks()
    {
        var gate = new ShipMotionGate();

        Assert.False(gate.CanEmpty(inOrbit: true, landed: false, leaving: true, travelling: false));
        Assert.False(gate.CanEmpty(inOrbit: true, landed: false, leaving: false, travelling: true));
        // A ship that is neither in orbit nor landed is refused even with no move underway.
        Assert.False(gate.CanEmpty(inOrbit: false, landed: false, leaving: false, travelling: false));
    }

    [Fact]
    public void ResetClearsTransition()
    {
        var gate = new ShipMotionGate();
        gate.BeginLanding();

        gate.Reset();

        // Reset drops the pending landing, so orbit-not-landed passes without ever seeing the
        // landed state.
        Assert.True(gate.CanEmpty(inOrbit: true, landed: false, leaving: false, travelling: false));
    }
}

public class SmallRuleTests
{
    [Theory]
    [InlineData(true, true, false, true)]
    [InlineData(false, true, false, false)]
    [InlineData(true, false, false, false)]
    [InlineData(true, true, true, false)]
    public void LateDeathCollectsOnceAfterDeparture(bool pending, bool departed, bool collecting, bool expected)
    {
        // Collection happens now only when a death is pending, the ship has departed and no
        // collection is already running.
        Assert.Equal(expected, LateDeathRules.CollectNow(pending, departed, collecting));
    }

    [Theory]
    [InlineData(false, true, true, true, true)]    // an enemy always holds it
    [InlineData(true, false, true, false, true)]   // living holder
    [InlineData(true, false, true, true, false)]   // dead holder
    [InlineData(true, false, false, true, true)]   // death only counts with a known holder
    [InlineData(false, false, false, false, false)]
    public void HeldRulesIsHeld(bool isHeld, bool byEnemy, bool hasHolder, bool holderDead, bool expected)
    {
        // An enemy hold counts as held. A holder who is dead frees the item only when the holder
        // is known.
        Assert.Equal(expected, HeldRules.IsHeld(isHeld, byEnemy, hasHolder, holderDead));
    }

    [Theory]
    [InlineData(true, true, false, false, true)]
    [InlineData(false, true, false, false, false)]
    [InlineData(true, false, false, false, false)]
    [InlineData(true, true, true, false, false)]
    [InlineData(true, true, false, true, false)]
    public void SaveOnlyByHostInOrbitNotLandedNotLeaving(bool host, bool inOrbit, bool landed, bool leaving, bool expected)
    {
        // Only the host may commit, and only in orbit, not landed and not leaving. Each other row
        // changes one of these.
        Assert.Equal(expected, RecoverySaveRules.CanCommit(host, inOrbit, landed, leaving));
    }

    [Fact]
    public void IndicatorLitInFirstHalfOfEachSecond()
    {
        // The lamp is lit when the fraction of the second is under one half: 2.3 gives 0.3, which
        // is lit, and 2.7 is dark.
        Assert.True(ContentsIndicator.IsLit(true, 2.3));
        Assert.False(ContentsIndicator.IsLit(true, 2.7));
        Assert.False(ContentsIndicator.IsLit(false, 2.3));
    }

    [Fact]
    public void IndicatorDarkForNonFiniteOrNegativeTime()
    {
        // Any time that is not finite, or is negative, leaves the lamp dark even when the bin has
        // contents.
        Assert.False(ContentsIndicator.IsLit(true, double.NaN));
        Assert.False(ContentsIndicator.IsLit(true, double.PositiveInfinity));
        Assert.False(ContentsIndicator.IsLit(true, -0.3));
    }

    [Fact]
    public void SoundDecodesSixteenBitLittleEndian()
    {
        float[] samples = BinSoundSamples.Decode(new byte[] { 0x00, 0x80, 0x01, 0x00, 0xFF, 0x7F });

        // Each pair of bytes is a signed little-endian 16-bit sample divided by 32768. The pair 00
        // 80 is -32768, giving -1. The pair 01 00 is 1. The pair FF 7F is 32767.
        Assert.Equal(new[] { -1f, 1f / 32768f, 32767f / 32768f }, samples);
    }

    [Fact]
    public void SoundDecodeRejectsNullEmptyOrOdd()
    {
        // xUnit's Assert.Throws requires the exact type, so null must raise ArgumentException
        // itself and not ArgumentNullException.
        Assert.Throws<System.ArgumentException>(() => BinSoundSamples.Decode(null));
        Assert.Throws<System.ArgumentException>(() => BinSoundSamples.Decode(new byte[0]));
        Assert.Throws<System.ArgumentException>(() => BinSoundSamples.Decode(new byte[] { 1, 2, 3 }));
    }

    [Fact]
    public void SoundPlaysOnlyWhenSomethingReturned()
    {
        Assert.False(BinSoundSamples.ShouldPlay(0));
        // The sound plays only when at least one item was returned.
        Assert.True(BinSoundSamples.ShouldPlay(1));
    }

    [Theory]
    [InlineData("", 2166136261u)]
    [InlineData("a", 0xE40C292Cu)]
    public void StablePrefabHashIsFnv1a32(string name, uint expected)
    {
        // FNV-1a starts from 2166136261 and, for each byte, XORs the byte in and then multiplies
        // by 16777619 modulo 2^32. Pinning these values keeps StablePrefabHash to that formula.
        Assert.Equal(expected, Furniture.StablePrefabHash(name));
    }
}
