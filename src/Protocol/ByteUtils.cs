namespace SoundFingerprinting.Alsavio.Protocol
{
    using System;
    using System.Linq;

    internal static class ByteUtils
    {
        /// <summary>
        ///  Converts an unsigned 16-bit number to an array of bytes in little-endian order (least significant byte first).
        /// </summary>
        /// <param name="value">
        /// The number to convert.
        /// </param>
        /// <returns>
        /// An array of bytes with length 2.
        /// </returns>
        public static byte[] GetBytes(ushort value)
        {
            // BitConverter follows the host's byte order, so big-endian hosts reverse it. The
            // output is then the same on every platform, e.g. 0x0102 becomes { 0x02, 0x01 }.
            if (!BitConverter.IsLittleEndian)
            {
                return BitConverter.GetBytes(value).Reverse().ToArray();
            }

            return BitConverter.GetBytes(value);
        }

        /// <summary>
        ///  Converts an unsigned 32-bit number to an array of bytes in little-endian order (least significant byte first).
        /// </summary>
        /// <param name="value">
        /// The number to convert.
        /// </param>
        /// <returns>
        /// An array of bytes with length 4.
        /// </returns>
        public static byte[] GetBytes(uint value)
        {
            // This uses the same reversal as the 16-bit overload, giving 4 bytes with the least
            // significant byte first.
            if (!BitConverter.IsLittleEndian)
            {
                return BitConverter.GetBytes(value).Reverse().ToArray();
            }

            return BitConverter.GetBytes(value);
        }
    }
}
