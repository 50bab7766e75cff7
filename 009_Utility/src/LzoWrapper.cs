using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Utility
{
    /// <summary>
    /// Compressione LZO1X degli allegati salvati come testo (stile millepat). Il flusso segue il
    /// formato LZO1X: sequenze di letterali alternate a match M3 (distanza fino a 16384 byte), e
    /// la chiusura 0x11 0x00 0x00; qualunque decompressore LZO1X lo legge.
    /// </summary>
    public class LzoWrapper
    {
        private const int MAX_DISTANCE = 0x4000;
        private const int MIN_MATCH = 3;
        private const int HASH_BITS = 14;

        /// <summary>
        /// Comprime i byte in LZO1X e li restituisce come testo: in base64 se useBase64, altrimenti
        /// in esadecimale maiuscolo (due cifre per byte).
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
            // posizione nell'output del primo byte di distanza dell'ultimo match: i suoi 2 bit
            // bassi dicono quanti letterali (1-3) seguono il match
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

                // aggiorna la tabella anche dentro il match, così i match successivi lo trovano
                int end = pos + length;
                for (pos = pos + 1; pos < end && pos + MIN_MATCH <= input.Length; pos++)
                    head[Hash(input, pos)] = pos;
                pos = end;
                literalStart = pos;
            }

            WriteLiterals(output, input, literalStart, input.Length - literalStart, ref lastMatchStateByte);

            // fine flusso: M4 con distanza 0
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
                // prima sequenza del flusso
                if (count <= 238)
                    output.WriteByte((byte)(17 + count));
                else
                    WriteLongLength(output, 0, count - 3 - 15);
            }
            else if (count <= 3)
            {
                // da 1 a 3 letterali dopo un match: nei 2 bit bassi del match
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
        /// Lunghezza estesa: il byte marcatore, tanti zeri quante volte 255 e il resto (da 1 a 255).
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
