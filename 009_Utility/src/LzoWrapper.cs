using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Utility
{
    /// <summary>
    /// LZO1X compression of attachments saved as text (millepat style). The stream follows the
    /// LZO1X format: literal runs alternating with M3 matches (distance up to 16384 bytes), and
    /// the 0x11 0x00 0x00 terminator; any LZO1X decompressor reads it.
    /// </summary>
    public class LzoWrapper
    {
        private const int MAX_DISTANCE = 0x4000;
        private const int MIN_MATCH = 3;
        private const int HASH_BITS = 14;

        /// <summary>
        /// Compresses the bytes with LZO1X and returns them as text: base64 if useBase64, otherwise
        /// uppercase hexadecimal (two digits per byte).
        /// </summary>
        public string EncryptToLzoString(byte[] data, bool useBase64)
        {
            byte[] compressed = Compress(data ?? new byte[0]);
            if (useBase64)
                return Convert.ToBase64String(compressed);

            StringBuilder sb = new StringBuilder(compressed.Length * 2);
            foreach (byte b in compressed)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        private static byte[] Compress(byte[] input)
        {
            MemoryStream output = new MemoryStream();
            int[] head = new int[1 << HASH_BITS];
            for (int i = 0; i < head.Length; i++)
                head[i] = -1;

            int pos = 0;
            int literalStart = 0;
            // output position of the first distance byte of the last match: its 2 low
            // bits tell how many literals (1-3) follow the match
            long lastMatchStateByte = -1;

            while (pos + MIN_MATCH <= input.Length)
            {
                int h = Hash(input, pos);
                int candidate = head[h];
                head[h] = pos;

                int length = 0;
                if (candidate >= 0 && pos - candidate <= MAX_DISTANCE)
                {
                    while (pos + length < input.Length && input[candidate + length] == input[pos + length])
                        length++;
                }

                if (length < MIN_MATCH)
                {
                    pos++;
                    continue;
                }

                WriteLiterals(output, input, literalStart, pos - literalStart, ref lastMatchStateByte);
                lastMatchStateByte = WriteMatch(output, length, pos - candidate);

                // update the table inside the match too, so later matches can find it
                int end = pos + length;
                for (pos = pos + 1; pos < end && pos + MIN_MATCH <= input.Length; pos++)
                    head[Hash(input, pos)] = pos;
                pos = end;
                literalStart = pos;
            }

            WriteLiterals(output, input, literalStart, input.Length - literalStart, ref lastMatchStateByte);

            // end of stream: M4 with distance 0
            output.WriteByte(0x11);
            output.WriteByte(0x00);
            output.WriteByte(0x00);
            return output.ToArray();
        }

        private static int Hash(byte[] input, int pos)
        {
            int v = input[pos] | (input[pos + 1] << 8) | (input[pos + 2] << 16);
            return (int)(((uint)v * 2654435761u) >> (32 - HASH_BITS));
        }

        private static void WriteLiterals(MemoryStream output, byte[] input, int start, int count, ref long lastMatchStateByte)
        {
            if (count == 0)
                return;

            if (lastMatchStateByte < 0 && output.Length == 0)
            {
                // first run of the stream
                if (count <= 238)
                    output.WriteByte((byte)(17 + count));
                else
                    WriteLongLength(output, 0, count - 3 - 15);
            }
            else if (count <= 3)
            {
                // 1 to 3 literals after a match: in the match's 2 low bits
                byte[] buffer = output.GetBuffer();
                buffer[lastMatchStateByte] = (byte)(buffer[lastMatchStateByte] | count);
            }
            else if (count - 3 <= 15)
            {
                output.WriteByte((byte)(count - 3));
            }
            else
            {
                WriteLongLength(output, 0, count - 3 - 15);
            }

            output.Write(input, start, count);
        }

        private static long WriteMatch(MemoryStream output, int length, int distance)
        {
            if (length - 2 <= 31)
                output.WriteByte((byte)(32 | (length - 2)));
            else
                WriteLongLength(output, 32, length - 2 - 31);

            int d = distance - 1;
            long stateByte = output.Length;
            output.WriteByte((byte)((d & 63) << 2));
            output.WriteByte((byte)(d >> 6));
            return stateByte;
        }

        /// <summary>
        /// Extended length: the marker byte, one zero per 255 and the remainder (1 to 255).
        /// </summary>
        private static void WriteLongLength(MemoryStream output, byte marker, int remainder)
        {
            output.WriteByte(marker);
            while (remainder > 255)
            {
                output.WriteByte(0);
                remainder -= 255;
            }
            output.WriteByte((byte)remainder);
        }
    }
}
