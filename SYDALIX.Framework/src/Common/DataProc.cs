namespace SYDALIX.Framework.Common
{
    /// <summary>
    /// Packings between 8-bit data and the 7-bit bytes a system-exclusive message may carry, and
    /// the CRC-32 both sides put on their data.
    /// </summary>
    public class DataProc
    {
        private static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>
        /// P7: each group of up to 7 bytes becomes one byte of their top bits (first byte's at bit
        /// 6) followed by their low 7 bits. n bytes give (8n + 6) / 7 bytes.
        /// </summary>
        public byte[] Convert87(byte[] bytes8)
        {
            int s = bytes8.Length;
            var d = new byte[(s * 8 + 6) / 7];
            for (int i = 0; i * 7 < s; i++)
            {
                byte msb = 0x40;
                for (int j = 0; j < 7 && i * 7 + j < s; j++, msb >>= 1)
                {
                    var b = bytes8[i * 7 + j];
                    if ((b & 0x80) != 0)
                    {
                        d[i * 8] |= msb;
                    }
                    d[i * 8 + j + 1] = (byte)(b & 0x7F);
                }
            }
            return d;
        }

        /// <summary>Inverse of Convert87: n bytes give 7n / 8 bytes.</summary>
        public byte[] Convert78(byte[] bytes7)
        {
            int s = bytes7.Length, i = 0;
            var d = new byte[s * 7 / 8];
            byte msb = 0;
            for (int j = 0; j < d.Length; j++)
            {
                int n = j % 7;
                if (n == 0)
                {
                    msb = bytes7[i++];
                }
                d[j] = (byte)((msb << (n + 1)) & 0x80);
                if (i < s)
                {
                    d[j] |= bytes7[i++];
                }
            }
            return d;
        }

        /// <summary>
        /// N7: the first len bytes as one little-endian bit stream cut into 7-bit bytes, low bits
        /// first. 4 bytes give 5.
        /// </summary>
        public byte[] Convert87Type2(byte[] bytes8, int len)
        {
            var d = new byte[(len * 8 + 6) / 7];
            for (int bit = 0; bit < len * 8; bit++)
            {
                if ((bytes8[bit / 8] >> (bit % 8) & 1) != 0)
                {
                    d[bit / 7] |= (byte)(1 << (bit % 7));
                }
            }
            return d;
        }

        /// <summary>Inverse of Convert87Type2: len 7-bit bytes give (7 len + 7) / 8 bytes, so 5 give 5.</summary>
        public byte[] Convert78Type2(byte[] bytes7, int len)
        {
            var d = new byte[(len * 7 + 7) / 8];
            for (int bit = 0; bit < len * 7; bit++)
            {
                if ((bytes7[bit / 7] >> (bit % 7) & 1) != 0)
                {
                    d[bit / 8] |= (byte)(1 << (bit % 8));
                }
            }
            return d;
        }

        /// <summary>v: a number as count 7-bit bytes, low first. 300 with count 2 gives 2C 02.</summary>
        public byte[] ConvertNumberToBytes(uint number, int count)
        {
            var d = new byte[count];
            for (int i = 0; i < count; i++)
            {
                d[i] = (byte)((number >> (7 * i)) & 0x7F);
            }
            return d;
        }

        /// <summary>Inverse of ConvertNumberToBytes.</summary>
        public uint ConvertBytesToNumber(byte[] bytes, int count)
        {
            uint n = 0;
            for (int i = 0; i < count; i++)
            {
                n |= (uint)(bytes[i] & 0x7F) << (7 * i);
            }
            return n;
        }

        /// <summary>Standard reflected CRC-32 (polynomial EDB88320) of the first len bytes.</summary>
        public uint CalcCrc32(byte[] data, uint len)
        {
            uint crc = 0xFFFFFFFF;
            for (uint i = 0; i < len; i++)
            {
                crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }

        private static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                t[n] = c;
            }
            return t;
        }
    }
}
