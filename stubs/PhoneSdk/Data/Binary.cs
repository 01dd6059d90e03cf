// Stand-in for System.Data.Linq.Binary: an immutable byte array compared by value (the version column's type).
using System;
using System.Linq;

namespace System.Data.Linq
{
    public sealed class Binary
    {
        private readonly byte[] _bytes;

        public Binary(byte[] value)
        {
            _bytes = (byte[])value.Clone();
        }

        public byte[] ToArray() => (byte[])_bytes.Clone();

        public override bool Equals(object obj) => obj is Binary other && _bytes.SequenceEqual(other._bytes);

        public override int GetHashCode() => _bytes.Length == 0 ? 0 : _bytes[0] ^ (_bytes[_bytes.Length - 1] << 8) ^ _bytes.Length;
    }
}
