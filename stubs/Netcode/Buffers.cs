// Stand-in for Unity.Collections' allocator labels and Netcode for GameObjects' fast buffers: a
// writer of fixed capacity and a reader over exactly one message's payload.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;

        public int Position { get; private set; }
        public int Length => Position;
        public int Capacity => buffer.Length;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1) { buffer = new byte[size]; }

        void Write(ReadOnlySpan<byte> bytes)
        {
            if (Position + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(buffer.AsSpan(Position));
            Position += bytes.Length;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged =>
            Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in value), 1)));

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) =>
            Write(value.AsSpan(offset, size < 0 ? value.Length - offset : size));

        public byte[] ToArray() => buffer.AsSpan(0, Position).ToArray();

        public void Dispose() { }
    }

    public sealed class FastBufferReader : IDisposable
    {
        readonly byte[] buffer;

        public int Position { get; private set; }
        public int Length => buffer.Length;

        internal FastBufferReader(byte[] payload) { buffer = payload; }

        public bool TryBeginRead(int bytes) => bytes >= 0 && Position + bytes <= buffer.Length;

        ReadOnlySpan<byte> Read(int bytes)
        {
            if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
            var span = buffer.AsSpan(Position, bytes);
            Position += bytes;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Read(Unsafe.SizeOf<T>()));

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => Read(size).CopyTo(value.AsSpan(offset));

        public void Dispose() { }
    }
}
