/*
 * Parses a 15-byte Universal Non-Real-Time Identity Reply: F0 7E channel 06 02, nine body bytes,
 * then F7. The base constructor splits off the body. This constructor then cuts the body into
 * manufacturer (1 byte), family (2), family number (2) and version (4). The properties decode
 * these raw slices only when they are read.
 */
using System;
using System.Linq;

namespace SYDALIX.Core.Message.Universal
{
    public class IdentityReply : SysExMessage
    {
        private byte _manufacturerId;
        private readonly byte[] _familyCode;
        private readonly byte[] _familyNumberCode;
        private readonly byte[] _version;

        #region 公開プロパティ
        public byte ManufacturerId { get { return _manufacturerId; } }
        /// <summary>
        /// Both 2-byte codes go through ToByte, which keeps only the low eight bits of b0 + b1*128;
        /// for example, 7F 01 gives 0xFF.
        /// </summary>
        public byte FamilyCode { get { return ToByte(_familyCode); } }
        public byte FamilyNumberCode { get { return ToByte(_familyNumberCode); } }
        public string Version { get { return ToString(_version); } }
        #endregion

        #region 公開メソッド
        /// <summary>
        /// Checks the same shape the constructor enforces, so a caller can test the bytes first
        /// instead of catching the constructor's ArgumentException.
        /// </summary>
        public static bool IsIdentityReply(byte[] bytes)
        {
            return IsSysexMessage(bytes) && bytes.Length == 15 && bytes[1] == 0x7E
                && bytes[3] == 0x06 && bytes[4] == 0x02;
        }
        #endregion

        #region コンストラクタ
        /// <summary>
        /// 与えられた byte 配列を元に新しいインスタンスを初期化する
        /// </summary>
        /// <param name="bytes">byte 配列</param>
        public IdentityReply(byte[] bytes)
            : base(bytes)
        {
            if (bytes.Length != 15 || Header != 0x7E || SubId1 != 0x06 || SubId2 != 0x02)
            {
                // データの長さが不正の場合/SubID1, SubID2 が不正な場合は例外発生
                throw new ArgumentException();
            }

            var msg = this.MessageBody.ToArray();
            int offset = 0;
            this._manufacturerId = msg[0]; ++offset;

            this._familyCode = new byte[2];
            Buffer.BlockCopy(msg, offset, this._familyCode, 0, this._familyCode.Length);
            offset += this._familyCode.Length;

            this._familyNumberCode = new byte[2];
            Buffer.BlockCopy(msg, offset, this._familyNumberCode, 0, this._familyNumberCode.Length);
            offset += this._familyNumberCode.Length;

            this._version = new byte[4];
            Buffer.BlockCopy(msg, offset, this._version, 0, this._version.Length);



        }
        #endregion
    }
}
