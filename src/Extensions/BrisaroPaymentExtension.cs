using System;

namespace ValtaRo.Extensions
{
    internal static class BrisaroPaymentExtension
    {
        public static byte[] SubArray(this byte[] data, int index, int length)
        {
            var result = new byte[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        /// <summary>
        /// Returns a new array with the byte appended
        /// </summary>
        public static byte[] Add(this byte[] data, byte value)
        {
            var result = new byte[data.Length + 1];
            data.CopyTo(result, 0);
            result[data.Length] = value;
            return result;
        }

        /// <summary>
        /// Returns the array without its trailing zero bytes
        /// </summary>
        public static byte[] TrimTailingZeros(byte[] data)
        {
            var length = data.Length;
            while (length > 0 && data[length - 1] == 0)
            {
                length--;
            }
            return data.SubArray(0, length);
        }
    }
}
