/*
 * Serializes the dispenser's state into a fixed 48-byte BinaryWriter record and rebuilds it on the
 * receiving side. TryDecode rejects any input with the wrong length or protocol number, boolean
 * bytes other than 0 or 1, or an out-of-range price or fee. It also rejects NaN or infinite
 * position and rotation values. Encode and TryDecode must write and read the fields in the same
 * order.
 */
using System.IO;

namespace LostAndFound;

// The server publishes only what the display and buy flow need. Every field is
// validated before the client turns it into local renderable state.
internal sealed class DispenserSnapshot
{
    internal const int Protocol = 6;
    /// <summary>
    /// The 48 bytes are 4 for the protocol, 2 for the flags, 8 for the ID, 24 for the six floats, 1
    /// for the contents flag, 4 for the price, 1 for the percentage and 4 for the fee.
    /// </summary>
    internal const int Size = 48;
    internal bool Enabled, Available, HasContents;
    internal ulong NetworkId;
    internal byte FeePercent;
    internal int Price = 200, Fee;
    internal float X, Y, Z, Pitch, Yaw, Roll;

    // Reject truncated or expanded input before attempting to consume the exact payload.
    internal static bool HasPayload(int bufferLength, int position) =>
        position >= 0 && bufferLength >= position && bufferLength - position == Size;

    internal byte[] Encode()
    {
        using var stream = new MemoryStream(Size);
        using var writer = new BinaryWriter(stream);
        writer.Write(Protocol); writer.Write(Enabled); writer.Write(Available); writer.Write(NetworkId);
        writer.Write(X); writer.Write(Y); writer.Write(Z); writer.Write(Pitch); writer.Write(Yaw); writer.Write(Roll);
        writer.Write(HasContents); writer.Write(Price); writer.Write(FeePercent); writer.Write(Fee);
        return stream.ToArray();
    }
    internal static bool TryDecode(byte[] data, out DispenserSnapshot snapshot)
    {
        snapshot = null;
        // By that layout the three boolean bytes sit at offsets 4, 5 and 38. They are checked
        // before any reading to be exactly 0 or 1.
        if (data == null || data.Length != Size || data[4] > 1 || data[5] > 1 || data[38] > 1) return false;
        using var stream = new MemoryStream(data, false);
        using var reader = new BinaryReader(stream);
        if (reader.ReadInt32() != Protocol) return false;
        var value = new DispenserSnapshot
        {
            Enabled = reader.ReadBoolean(), Available = reader.ReadBoolean(), NetworkId = reader.ReadUInt64(),
            X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(),
            Pitch = reader.ReadSingle(), Yaw = reader.ReadSingle(), Roll = reader.ReadSingle(),
            HasContents = reader.ReadBoolean(), Price = reader.ReadInt32(),
            FeePercent = reader.ReadByte(), Fee = reader.ReadInt32(),
        };
        if (value.Price < 100 || value.Price > 1000) return false;
        // A zero percentage must carry a zero fee. For example, FeePercent 0 with Fee 15 is
        // rejected.
        if (value.FeePercent > RecoveryFee.MaxPercent || value.Fee < 0 || (value.FeePercent == 0 && value.Fee != 0)) return false;
        foreach (var number in new[] { value.X, value.Y, value.Z, value.Pitch, value.Yaw, value.Roll })
            if (float.IsNaN(number) || float.IsInfinity(number)) return false;
        snapshot = value; return true;
    }
}
