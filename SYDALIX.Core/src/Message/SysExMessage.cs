using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SYDALIX.Core.Message
{
    /// <summary>
    /// SysEx デバイス個別部のメッセージ
    /// </summary>
    public class SysExMessage
    {
        /// <summary>
        /// Strings read from replies are decoded with code page 932, which ToString below uses.
        /// </summary>
        public static readonly Encoding TextEncoding = Encoding.GetEncoding(932);

        #region 定数
        /// <summary>
        /// System Exclusive Messages ヘッダーバイト
        /// </summary>
        public const byte SysExStart = 0xF0;

        /// <summary>
        /// End Of Exclusive バイト
        /// </summary>
        public const byte EOX = 0xF7;

        /// <summary>
        /// Header (Universal Non-Real Time)
        /// </summary>
        public const byte HeaderUniversalNonRT = 0x7E;

        /// <summary>
        /// General Information。Identity Request/Reply に使われる
        /// </summary>
        public const byte SubIdGeneralInformation = 0x06;

        /// <summary>
        /// Identity Request。SubIdGeneralInformation と合わせて使われる
        /// </summary>
        public const byte SubIdIdentityRequest = 0x01;

        /// <summary>
        /// Identity Reply。SubIdGeneralInformation と合わせて使われる
        /// </summary>
        public const byte SubIdIdentityReply = 0x02;
        #endregion

        #region プロパティ
        /// <summary>
        /// The byte after F0. It is 0x7E for universal non-real-time messages and the manufacturer
        /// ID for device messages.
        /// </summary>
        readonly byte header;
        /// <summary>
        /// header が Device Individual Messages の時に使われる
        /// </summary>
        public byte Header
        {
            get { return header; }
        }

        /// <summary>
        /// The byte after the header. Device-specific subclasses put 0x00 here and carry the device
        /// ID in SubId1.
        /// </summary>
        readonly byte channel;
        /// <summary>
        /// Device Individual Messages の時は Device Id
        /// </summary>
        public byte Channel
        {
            get { return channel; }
        }
        /// <summary>
        /// Always two elements. SubId1 and SubId2 index into it without checking.
        /// </summary>
        readonly byte[] subId;

        /// <summary>
        /// SubID1 を取得
        /// </summary>
        public byte SubId1
        {
            get { return subId[0]; }
        }

        /// <summary>
        /// SubID2 を取得
        /// </summary>
        public byte SubId2
        {
            get { return subId[1]; }
        }

        /// <summary>
        /// Holds only the bytes between the five leading bytes and the trailing F7. ToArray adds
        /// the framing back.
        /// </summary>
        readonly List<byte> messageBody;

        /// <summary>
        /// メッセージ本文を取得
        /// </summary>
        /// <returns>メッセージ本文</returns>
        public List<byte> MessageBody
        {
            get { return messageBody; }
        }
        #endregion
        #region コンストラクタ
        /// <summary>
        /// SysExMessage クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="header">SysEx ヘッダバイト</param>
        /// <param name="channel">SysEx デバイス個別部のヘッダバイト</param>
        /// <param name="subId1">SysEx デバイス個別部の 1 バイト目</param>
        /// <param name="subId2">SysEx デバイス個別部の 2 バイト目</param>
        public SysExMessage(byte header, byte channel, byte subId1, byte subId2)
        {
            this.header = header;
            this.channel = channel;
            // The layout is F0, header, channel, subId1, subId2. The parsing constructor reads the
            // same positions.
            this.subId = new byte[2] { subId1, subId2 };   // SubID は 2 バイト
            this.messageBody = new List<byte>();
        }
        /// <summary>
        /// Channel defaults to 0x00, so subId1 lands at byte 3. Device messages use that position
        /// for the device ID.
        /// </summary>
        public SysExMessage(byte header, byte subId1, byte subId2)
            : this(header, 0x00, subId1, subId2)
        {
        }
        /// <summary>
        /// SysExMessage クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="header">SysEx ヘッダバイト</param>
        /// <param name="channel">SysEx デバイス個別部のヘッダバイト</param>
        /// <param name="subId">SysEx デバイス個別部のバイト配列。要素数は 2 必須</param>
        public SysExMessage(byte header, byte channel, byte[] subId)
            : this(header, channel, subId[0], subId[1])
        {
        }
        /// <summary>
        /// SysExMessage クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="header">SysEx ヘッダバイト</param>
        /// <param name="subId">SysEx デバイス個別部のバイト配列。要素数は 2 必須</param>
        public SysExMessage(byte header, byte[] subId)
            : this(header, subId[0], subId[1])
        {
        }
        /// <summary>
        /// SysExMessage クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="bytes">byte 配列</param>
        public SysExMessage(byte[] bytes)
            : this(bytes[1], bytes[2], bytes[3], bytes[4])
        {
            // The base call has already read bytes[1] to bytes[4] by the time this check runs.
            if (!IsSysexMessage(bytes))
            {
                // データの長さは最低限 F0 F7 の 2 バイト以上必要
                throw new ArgumentException();
            }

            // メッセージボディ
            int bytesLength = bytes.Length;
            // Five leading bytes plus F7 leave no body at length 6. For example, length 8 gives a
            // 2-byte body copied from indices 5 and 6.
            if (bytesLength > 5 + 1)
            {
                byte[] msg = new byte[bytesLength - (5 + 1)];
                Buffer.BlockCopy(bytes, 5, msg, 0, msg.Length);
                this.messageBody = new List<byte>(msg);
            }
        }
        #endregion

        #region 各種メソッド
        /// <summary>
        /// SysExMessage オブジェクトのデータを byte 配列にして返す
        /// </summary>
        /// <returns>byte 配列</returns>
        public byte[] ToArray()
        {
            // Writes the bytes in the same order the byte-array constructor reads them, so a
            // parsed message re-serialises unchanged.
            List<byte> l = new List<byte>();
            l.Add(SysExStart);
            l.Add(this.header);
            l.Add(this.channel);
            l.AddRange(this.subId);
            l.AddRange(this.messageBody);
            l.Add(EOX);
            return l.ToArray();
        }
        /// <summary>
        /// 与えられた byte[] が SysEx メッセージであるかどうか調べる
        /// </summary>
        /// <param name="bytes">調べる byte[]</param>
        /// <returns>true：SysEx メッセージである／false：SysEx メッセージではない</returns>
        public static bool IsSysexMessage(byte[] bytes)
        {
            if (bytes == null) { return false; }

            // Six bytes is the minimum frame: F0, four header bytes, F7. bytes[0] is read before
            // the length is compared.
            return bytes[0] == SysExStart
                && bytes[bytes.Length - 1] == EOX
                && !(bytes.Length < 6);

        }
        #endregion
        /// <summary>
        /// 7 ビット形式のバイト列を 8 ビット形式に変換する
        /// </summary>
        /// <param name="bytes7">7 ビット形式のバイト列</param>
        /// <returns>8 ビット形式のバイト列</returns>
        static public byte[] Shift78(byte[] bytes7)
        {
            // Output size is the number of whole bytes needed for size*7 bits, rounded up. For
            // example, 2 inputs give 14 bits, which is 2 bytes, and 5 inputs give 35 bits, which
            // is 5 bytes.
            var size = bytes7.Length;
            var newSize = (size * 7 + 8 - 1) / 8;
            var bytes8 = new byte[newSize];
            int s=0;
            for (int i = 0; i < newSize; i++)
            {
                // n is the bit offset within the 7-bit stream. Every seventh output byte also
                // skips one input byte.
                int n = i % 7;
                if (i != 0 && n == 0)
                {
                    s++;
                }
                bytes8[i] = (byte)(bytes7[s]>>n);

                // The last input byte has no following byte to borrow high bits from.
                if(s<size-1)
                {
                    bytes8[i]|=(byte)(bytes7[s+1] << (7 - n));
                }
                s++;
            }
            return bytes8;
        }
        /// <summary>
        /// These readers assume the input is enough to fill the target type after unpacking.
        /// ToInt32 needs at least 4 input bytes and ToInt64 needs at least 8.
        /// </summary>
        static public byte ToByte(byte[] bytes7)
        {
            return Shift78(bytes7)[0];
        }
        static public Int16 ToInt16(byte[] bytes7)
        {
            // BitConverter uses the machine byte order, so the first unpacked byte is the low byte
            // on little-endian hosts.
            return BitConverter.ToInt16(Shift78(bytes7), 0);
        }
        static public Int32 ToInt32(byte[] bytes7)
        {
            return BitConverter.ToInt32(Shift78(bytes7), 0);
        }
        static public Int64 ToInt64(byte[] bytes7)
        {
            return BitConverter.ToInt64(Shift78(bytes7), 0);
        }
        static public string ToString(byte[] bytes)
        {
            return TextEncoding.GetString(bytes);
        }

        /// <summary>
        /// 8 ビット形式のバイト列を 7 ビット形式に変換する
        /// </summary>
        /// <param name="bytes8">8 ビット形式のバイト列</param>
        /// <returns>7 ビット形式のバイト列</returns>
        static public byte[] Shift87(byte[] bytes8)
        {
            // Output size is size*8 bits split into 7-bit bytes, rounded up. For example, 7 inputs
            // give 8 outputs.
            var size = bytes8.Length;
            var newSize = (size * 8 + 7 - 1) / 7;
            var bytes7 = new byte[newSize];
            int s = 0;
            bytes7[0] = 0;
            for (int i = 0; i < size; i++)
            {
                int n = i % 7;
                if (i != 0 && n == 0)
                {
                    s++;
                }
                // Masking with 0x7F keeps each output byte a valid SysEx data byte with bit 7
                // clear.
                bytes7[s] |= (byte)(bytes8[i]<<n &0x7f);
                bytes7[s + 1] = (byte)(bytes8[i]>>(7-n) &0x7f);
                s++;
            }
            return bytes7;
        }
    }
}
