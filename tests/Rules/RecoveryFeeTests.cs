/*
 * Tests for RecoveryFee: the rounding and clamping of one fee, the capped total, in-order payment
 * against credits, and the hover text.
 */
using Xunit;

namespace LostAndFound.Tests;

public class RecoveryFeeTests
{
    [Fact]
    public void ForItemRoundsHalfAwayFromZero()
    {
        // 25 at 10 percent is 2.5, which rounds up to 3.
        Assert.Equal(3, RecoveryFee.ForItem(25, 10));
    }

    [Fact]
    public void ForItemClampsPercentToZeroThroughFifty()
    {
        // 80 percent is clamped to 50, so the fee is 50.
        Assert.Equal(50, RecoveryFee.ForItem(100, 80));
        Assert.Equal(0, RecoveryFee.ForItem(100, -5));
    }

    [Fact]
    public void TotalIsCappedAtIntMaxValue()
    {
        Assert.Equal(int.MaxValue, RecoveryFee.Total(new[] { int.MaxValue, int.MaxValue, int.MaxValue }, 50));
    }

    [Fact]
    public void AffordableTakesFeesInOrderWhileCreditsLast()
    {
        // 30 leaves 30 credits, 50 is skipped, and 20 still fits, so 50 is charged.
        bool[] paid = RecoveryFee.Affordable(new[] { 30, 50, 20 }, 60, out int charged);

        Assert.Equal(new[] { true, false, true }, paid);
        Assert.Equal(50, charged);
    }

    [Theory]
    [InlineData(0, 100, "")]
    [InlineData(30, 100, "\nRecovery fee: $30")]
    [InlineData(30, -5, "\nRecovery fee: $30 (you have $0)")]
    public void HoverLineShowsShortfallOnlyWhenShort(int fee, int credits, string expected)
    {
        // A zero fee gives no line, and negative credits are shown as $0.
        Assert.Equal(expected, RecoveryFee.HoverLine(fee, credits));
    }
}
