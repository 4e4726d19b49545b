// Stand-in for Unity Netcode for GameObjects (FastBufferReader): plain working replacement, not Unity's code.
using System;
using System.Runtime.InteropServices;

namespace Unity.Netcode
{
    /// <summary>
    /// Reads back what FastBufferWriter wrote. A struct, like Netcode's: copies share one position.
    /// Reading past the end throws OverflowException.
    /// </summary>
    public struct FastBufferReader : IDisposable
    {
        private sealed class Cursor
        {
            internal byte[] Bytes;
            internal int Position;
        }

        private readonly Cursor _cursor;

        /// <summary>Stand-in: reads over a copy of the bytes.</summary>
        public FastBufferReader(byte[] data)
        {
            _cursor = new Cursor { Bytes = (byte[])data.Clone() };
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default;
            Take(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint count);
            if (count * (oneByteChars ? 1L : 2L) > _cursor.Bytes.Length - _cursor.Position)
                throw new OverflowException("Reading past the end of the buffer");
            var chars = new char[count];
            for (int i = 0; i < chars.Length; i++)
            {
                if (oneByteChars) { ReadByteSafe(out byte b); chars[i] = (char)b; }
                else ReadValueSafe(out chars[i]);
            }
            s = new string(chars);
        }

        public void ReadByteSafe(out byte value)
        {
            value = 0;
            Take(MemoryMarshal.CreateSpan(ref value, 1));
        }

        public void Dispose() { }

        private void Take(Span<byte> into)
        {
            if (_cursor.Position + into.Length > _cursor.Bytes.Length)
                throw new OverflowException("Reading past the end of the buffer");
            _cursor.Bytes.AsSpan(_cursor.Position, into.Length).CopyTo(into);
            _cursor.Position += into.Length;
        }
    }
}
