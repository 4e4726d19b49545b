// Stand-in for Unity Netcode for GameObjects (FastBufferWriter): plain working replacement, not Unity's code.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>
    /// Writes values as raw bytes into a buffer that grows up to its maximum size. A struct, like
    /// Netcode's: copies share one buffer, so passing a writer by value keeps writing to it.
    /// </summary>
    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer
        {
            internal byte[] Bytes;
            internal int Length;
            internal int MaxSize;
        }

        private readonly Buffer _buffer;

        /// <summary>Starts with size bytes; grows up to maxSize (size when maxSize is smaller).</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _buffer = new Buffer { Bytes = new byte[size], MaxSize = Math.Max(size, maxSize) };
        }

        public int Length => _buffer.Length;

        /// <summary>Writes the value's bytes (byte, bool, int, ulong, float, Vector3, Quaternion...).</summary>
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            Append(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
        }

        /// <summary>A uint character count, then the characters as UTF-16 or one byte each.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            uint count = (uint)s.Length;
            WriteValueSafe(in count);
            foreach (char c in s)
            {
                if (oneByteChars) WriteByteSafe((byte)c);
                else WriteValueSafe(in c);
            }
        }

        public void WriteByteSafe(byte value)
        {
            Append(MemoryMarshal.CreateSpan(ref value, 1));
        }

        public byte[] ToArray() => _buffer.Bytes.AsSpan(0, _buffer.Length).ToArray();

        public void Dispose() { }

        private void Append(ReadOnlySpan<byte> bytes)
        {
            int end = _buffer.Length + bytes.Length;
            if (end > _buffer.MaxSize)
                throw new OverflowException("Writing past the end of the buffer");
            if (end > _buffer.Bytes.Length)
                Array.Resize(ref _buffer.Bytes, Math.Min(_buffer.MaxSize, Math.Max(end, _buffer.Bytes.Length * 2)));
            bytes.CopyTo(_buffer.Bytes.AsSpan(_buffer.Length));
            _buffer.Length = end;
        }
    }
}
