// Stand-in for the maker's Sensus library: the byte array helpers that OBLAREN calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Sensus
{
    /// <summary>
    /// Bit readers on byte arrays. Fields are read least significant byte first, and within a
    /// byte least significant bit first.
    /// </summary>
    public static class ByteArray
    {
        /// <summary>
        /// Reads bitLength bits starting at bit bitOffset; throws past the end of the array.
        /// </summary>
        public static T Read<T>(this byte[] data, int bitOffset, int bitLength) where T : IBinaryInteger<T>
        {
            if (bitOffset < 0 || bitLength < 0 || bitLength > 64 || bitOffset + bitLength > data.Length * 8)
            {
                throw new ArgumentOutOfRangeException(nameof(bitOffset), "The field lies past the end of the data.");
            }
            ulong value = 0;
            for (int i = 0; i < bitLength; i++)
            {
                int position = bitOffset + i;
                ulong bit = (ulong)((data[position / 8] >> (position % 8)) & 1);
                value |= bit << i;
            }
            return T.CreateTruncating(value);
        }

        /// <summary>
        /// Reads count fields of bitLength bits each, one after the other from bit bitOffset.
        /// </summary>
        public static IEnumerable<T> ReadMany<T>(this byte[] data, int bitOffset, int bitLength, int count) where T : IBinaryInteger<T>
        {
            T[] values = new T[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = data.Read<T>(bitOffset + i * bitLength, bitLength);
            }
            return values;
        }

        public static string ToASCIIString(this IEnumerable<byte> bytes)
        {
            return Encoding.ASCII.GetString(bytes.ToArray());
        }

        public static byte[] FromHexString(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
