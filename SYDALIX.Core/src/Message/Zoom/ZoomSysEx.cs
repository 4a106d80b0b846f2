/*
 * Zoom messages put manufacturer ID 0x52 in the header byte, leave the channel byte at 0, and use
 * the two SubID bytes as device ID and function code. A message therefore reads F0 52 00 deviceId
 * functionCode body F7. Subclasses either pass a function code and fill MessageBody, or parse
 * received bytes through the byte-array constructor. Convert87 and Convert78 pack and unpack 8-bit
 * data for the body.
 */
using System;

namespace SYDALIX.Core.Message.Zoom
{
    /// <summary>
    /// ZOOM MS の SysEx プロトコル
    /// </summary>
    public class ZoomSysEx : SysExMessage
    {
        public const byte ManufactureID = 0x52;

        public byte DeviceID
        {
            get { return SubId1; }
        }

        public byte FunctionCode
        {
            get { return SubId2; }
        }
        #region コンストラクタ
        /// <summary>
        /// ZoomSysEx クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="deviceId">デバイス ID</param>
        /// <param name="functionCode">ファンクション コード</param>
        public ZoomSysEx(byte deviceId, byte functionCode)
            : base(ManufactureID, deviceId, functionCode) { }
        /// <summary>
        /// ZoomSysEx クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="bytes">byte配列</param>
        public ZoomSysEx(byte[] bytes)
            : base(bytes)
        {
            if (Header != ManufactureID)
            {
                throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        #region 公開メソッド
        /// <summary>
        /// 与えられた byte 配列が ZoomSysEx かどうか調べる
        /// </summary>
        /// <param name="bytes">調べる byte 配列</param>
        /// <returns>true：ZoomSysEx / false：ZoomSysEx でない</returns>
        public static bool IsZoomSysEx(byte[] bytes)
        {
            return IsSysexMessage(bytes) && bytes[1] == ManufactureID;
        }
        /// <summary>
        /// 与えられた byte 配列が指定した DeviceID をもつ ZoomSysEx かどうか調べる
        /// </summary>
        /// <param name="bytes">調べる byte 配列</param>
        /// <param name="deviceID">デバイス ID</param>
        /// <returns>true：ZoomSysEx / false：ZoomSysEx でない</returns>
        public static bool IsZoomSysEx(byte[] bytes, byte deviceID)
        {
            // bytes[3] is the device ID because bytes[2] holds the channel byte.
            return IsSysexMessage(bytes) && bytes[1] == ManufactureID && bytes[3] == deviceID;
        }
        #endregion

        /// <summary>
        /// Packs each run of up to 7 bytes into one byte of their top bits, followed by their low
        /// seven bits. The first byte's top bit goes to 0x40, the next to 0x20, and so on down to
        /// 0x01. For example, 81 becomes 40 01. A full 7-byte run becomes 8 bytes, and a partial
        /// last run of m bytes becomes m+1.
        /// </summary>
        static public byte[] Convert87(byte[] bytes8)
        {
            int s = bytes8.Length;
            int d = (s * 8 + 7 - 1) / 7;
            byte[] d8 = new byte[d];
            for (int i = 0; i * 7 < s; i++)
            {
                int m;
                if (i * 7 + 7 > s)
                {
                    m = s - i * 7;
                }
                else
                {
                    m = 7;
                }
                d8[i * 8] = 0;
                byte msb = 0x40;
                for (int j = 0; j < m; j++)
                {
                    if ((bytes8[i * 7 + j] & 0x80) != 0)
                    {
                        d8[i * 8] |= msb;
                    }
                    d8[i * 8 + j + 1] = (byte)(bytes8[i * 7 + j] & 0x7F);
                    msb >>= 1;
                }
            }
            return d8;
        }
        /// <summary>
        /// Reverses Convert87. Each group's first byte supplies the top bits, shifted so 0x40 lands
        /// on 0x80 for the group's first byte and 0x20 for its second. For example, 40 01 gives 81.
        /// The output length s*7/8 drops a partial group's extra byte, so 4 packed bytes give 3.
        /// </summary>
        static public byte[] Convert78(byte[] bytes7)
        {
            int s = bytes7.Length;

            int i = 0;
            int n = 0;
            byte msb = 0;
            int d = (s * 7) / 8;
            byte[] d8 = new byte[d];
            for (int j = 0; j < d; j++)
            {
                n = j % 7;
                if (n == 0)
                {
                    msb = bytes7[i];
                    i++;
                }
                d8[j] = (byte)((msb << (n + 1)) & 0x80);
                if (i < s)
                {
                    d8[j] |= bytes7[i];
                    i++;
                }
            }
            return d8;
        }

    }
}
