// Stand-in for Unity's Collections API (not the engine): fixed-capacity UTF-8 strings. The text
// is kept as a managed string, cut to the byte capacity of the real struct (29 / 61 bytes).
using System;
using System.Text;

namespace Unity.Collections
{
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        private readonly string _text;

        /// <summary>
        /// Text too long for the capacity is cut without notice here, unlike Unity Collections,
        /// whose constructor throws an ArgumentException when its safety checks are on.
        /// </summary>
        public FixedString32Bytes(string source) { _text = FixedStringText.Fit(source, 29); }

        public static implicit operator FixedString32Bytes(string source) => new FixedString32Bytes(source);

        public string Value => ToString();
        public int Length => Encoding.UTF8.GetByteCount(ToString());
        public bool IsEmpty => string.IsNullOrEmpty(_text);

        public override string ToString() => _text ?? string.Empty;
        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes other && Equals(other);
        /// <summary>
        /// Hashes come from string.GetHashCode, so they do not match the byte-based hashes Unity's
        /// fixed strings give for the same text.
        /// </summary>
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        private readonly string _text;

        public FixedString64Bytes(string source) { _text = FixedStringText.Fit(source, 61); }

        public static implicit operator FixedString64Bytes(string source) => new FixedString64Bytes(source);

        public string Value => ToString();
        public int Length => Encoding.UTF8.GetByteCount(ToString());
        public bool IsEmpty => string.IsNullOrEmpty(_text);

        public override string ToString() => _text ?? string.Empty;
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
    }

    internal static class FixedStringText
    {
        // Cuts the text so its UTF-8 form fits the capacity, never splitting a character.
        public static string Fit(string source, int capacity)
        {
            if (string.IsNullOrEmpty(source)) return string.Empty;
            if (Encoding.UTF8.GetByteCount(source) <= capacity) return source;
            int bytes = 0;
            int end = 0;
            while (end < source.Length)
            {
                int step = char.IsSurrogatePair(source, end) ? 2 : 1;
                int size = Encoding.UTF8.GetByteCount(source.AsSpan(end, step));
                if (bytes + size > capacity) break;
                bytes += size;
                end += step;
            }
            return source.Substring(0, end);
        }
    }
}
