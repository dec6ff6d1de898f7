/*
 * Tests DispenserSnapshot's fixed 48-byte encoding. Encode and TryDecode must round-trip every
 * field. TryDecode refuses a wrong length or any field out of range, and then gives a null
 * snapshot. HasPayload checks the bytes that remain after a read position. Valid builds a snapshot
 * with every field in range, and each test changes one part of its encoding.
 */
using Xunit;

namespace LostAndFound.Tests;

public class DispenserSnapshotTests
{
    /// <summary>
    /// The fee of 35 is 10% of the price of 350. The id uses eight distinct bytes, so a reordering
    /// would show up in the round trip.
    /// </summary>
    static DispenserSnapshot Valid() => new DispenserSnapshot
    {
        Enabled = true, Available = true, HasContents = true, NetworkId = 0x0102030405060708UL,
        X = 1.5f, Y = -2.25f, Z = 3f, Pitch = 10f, Yaw = -20f, Roll = 30f,
        Price = 350, FeePercent = 10, Fee = 35,
    };

    [Fact]
    public void EncodeDecodeRoundTripsEveryField()
    {
        byte[] data = Valid().Encode();

        Assert.Equal(48, data.Length);
        Assert.True(DispenserSnapshot.TryDecode(data, out var s));
        Assert.Equal((true, true, true, 0x0102030405060708UL), (s.Enabled, s.Available, s.HasContents, s.NetworkId));
        Assert.Equal((1.5f, -2.25f, 3f, 10f, -20f, 30f), (s.X, s.Y, s.Z, s.Pitch, s.Yaw, s.Roll));
        Assert.Equal((350, (byte)10, 35), (s.Price, s.FeePercent, s.Fee));
    }

    [Fact]
    public void DecodeRefusesWrongLength()
    {
        byte[] data = Valid().Encode();

        Assert.False(DispenserSnapshot.TryDecode(null, out _));
        Assert.False(DispenserSnapshot.TryDecode(data[..47], out _));
        // 47 bytes (one short) and 49 bytes (one over) are both refused.
        Assert.False(DispenserSnapshot.TryDecode([.. data, 0], out _));
    }

    // Layout: protocol 0, flags 4 and 5, id 6, pose 14..37, contents 38, price 39, percent 43, fee 44.
    [Theory]
    [InlineData(0, new byte[] { 5, 0, 0, 0 })]               // wrong protocol
    [InlineData(4, new byte[] { 2 })]                        // Enabled above 1
    [InlineData(5, new byte[] { 2 })]                        // Available above 1
    [InlineData(38, new byte[] { 2 })]                       // HasContents above 1
    [InlineData(39, new byte[] { 99, 0, 0, 0 })]             // price below 100
    [InlineData(39, new byte[] { 0xE9, 0x03, 0, 0 })]        // price 1001
    [InlineData(43, new byte[] { 51 })]                      // percent above 50
    [InlineData(43, new byte[] { 0, 5, 0, 0, 0 })]           // fee without a percent
    [InlineData(44, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })]  // negative fee
    [InlineData(14, new byte[] { 0, 0, 0xC0, 0x7F })]        // X is NaN
    [InlineData(34, new byte[] { 0, 0, 0x80, 0x7F })]        // Roll is infinite
    public void DecodeRefusesInvalidField(int offset, byte[] patch)
    {
        byte[] data = Valid().Encode();
        // Each row overwrites bytes at a fixed offset. With protocol 4 bytes, two flag bytes, an
        // 8-byte id and six 4-byte floats, the contents flag lands at 38, the price at 39..42, the
        // percent at 43 and the fee at 44..47.
        patch.CopyTo(data, offset);

        Assert.False(DispenserSnapshot.TryDecode(data, out var snapshot));
        // A refused decode must also leave the out value null.
        Assert.Null(snapshot);
    }

    [Fact]
    public void HasPayloadNeedsExactlyFortyEightBytesAfterPosition()
    {
        // HasPayload takes a length and a position: 58 minus 10 leaves exactly 48 bytes. One byte
        // more or less is refused, and so is a negative position.
        Assert.True(DispenserSnapshot.HasPayload(58, 10));
        Assert.False(DispenserSnapshot.HasPayload(57, 10));
        Assert.False(DispenserSnapshot.HasPayload(59, 10));
        Assert.False(DispenserSnapshot.HasPayload(47, -1));
    }
}
