/*
 * Converts a Guid to a 25-character lowercase base-36 string and back. The Guid's 16 bytes are
 * read as a non-negative BigInteger, written with the digits 0-9a-z and left-padded with zeros.
 * ToGuid returns null for any character outside that alphabet or for a value above the largest
 * Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Pulse
{
    public static class EmailGuidEncoding
    {
        static readonly string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
        /// <summary>
        /// This is 2^128-1, the top value that ToGuid accepts. It needs 25 base-36 digits, which is
        /// the padding width used below.
        /// </summary>
        static readonly BigInteger maxGuid = GuidToPositiveBigInteger(new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"));

        private static string ToBase36(BigInteger i)
        {
            var bytes = new Stack<char>();
            while (!i.IsZero)
            {
                var remainder = (int)(i % 36);
                bytes.Push(chars[remainder]);
                i = BigInteger.Divide(i, 36);
            }
            // Digits are pushed least significant first, so the stack yields them most significant
            // first and the padding zeros lead. For example, a Guid whose byte array is 1 followed
            // by fifteen zeros encodes as 24 zeros then "1".
            var pad = 25 - bytes.Count;
            for (var n = 0; n < pad; n++)
            {
                bytes.Push('0');
            }
            return new string(bytes.ToArray());
        }

        private static BigInteger? FromBase36(string text)
        {
            // Input is case-insensitive and may be shorter than 25 characters.
            text = text.ToLower();
            var result = BigInteger.Zero;
            for (var i = 0; i < text.Length; i ++)
            {
                var index = chars.IndexOf(text[i]);
                if (index == -1)
                {
                    return null;
                }
                result *= 36;
                result += index;
            }
            if (result > maxGuid)
            {
                return null;
            }
            return result;
        }

        private static BigInteger GuidToPositiveBigInteger(Guid id)
        {
            var bytes = id.ToByteArray().ToList();
            // BigInteger reads the bytes as little-endian two's complement. A zero byte is
            // appended after a nonzero top byte so the value is never negative.
            if (bytes.Last() != 0)
            {
                bytes.Add(0);
            }
            return new BigInteger(bytes.ToArray());
        }

        private static Nullable<Guid> BigIntegerToGuid(BigInteger bigInt)
        {
            var bytes = bigInt.ToByteArray().ToList();
            // A positive BigInteger can carry an extra zero sign byte, which is dropped here.
            // Shorter arrays get high-order zeros added back up to 16 bytes.
            if (bytes.Count == 17 && bytes[16] == 0)
            {
                bytes.RemoveAt(16);
            }
            if (bytes.Count > 16)
            {
                return null;
            }
            var pad = 16 - bytes.Count;
            for (var n = 0; n < pad; n++)
            {
                bytes.Add(0);
            }
            return new Guid(bytes.ToArray());
        }

        public static string FromGuid(Guid id)
        {
            return ToBase36(GuidToPositiveBigInteger(id));    
        }

        public static Guid? ToGuid(string id)
        {
            var bigInt = FromBase36(id);
            if (bigInt != null)
            {
                return BigIntegerToGuid(bigInt.Value);
            }
            return null;
        }
    }
}
