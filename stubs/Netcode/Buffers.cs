// Stand-in for Unity.Collections' allocator labels and Netcode for GameObjects' fast buffers: a
// writer of fixed capacity and a reader over exactly one message's payload.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;

        int position;

        /// <summary>
        /// The allocator is ignored and the memory is a managed array. Netcode's writer takes
        /// native memory from that allocator and frees it on Dispose, which does nothing here.
        /// </summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator) { buffer = new byte[size]; }

        void Write(ReadOnlySpan<byte> bytes)
        {
            if (position + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(buffer.AsSpan(position));
            position += bytes.Length;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged =>
            Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in value), 1)));

        public void WriteBytesSafe(byte[] value) => Write(value);

        internal byte[] ToArray() => buffer.AsSpan(0, position).ToArray();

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

        public void ReadBytesSafe(ref byte[] value, int size) => Read(size).CopyTo(value);

        public void Dispose() { }
    }
}
