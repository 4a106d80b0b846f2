/*
 * Reads a Zoom patch dump with function code 0x45. Its body holds, in order, group, bank and patch
 * numbers and a byte length as 2-byte 7-bit fields, then the patch in Convert87 form, then a
 * 5-byte CRC. Each property works out its offset from the body again on every read. List.GetRange
 * throws if the body is shorter than the field being read.
 */
using System;
using System.Linq;

namespace SYDALIX.Core.Message.Zoom
{
    public class AdvancedPatchDataDump : ZoomSysEx
    {
        private const byte defaultFunctionCode = 0x45;
        public static byte DefaultFunctionCode { get { return defaultFunctionCode; } }

        public int GroupNo
        {
            get
            {
                int offset = 0;
                byte[] bytes = MessageBody.GetRange(offset, 2).ToArray();
                // ToInt16 joins the two 7-bit bytes low first, so on little-endian hardware 10 02
                // reads as 0x10 + 2*128 = 272.
                return ToInt16(bytes);
            }
        }
        public int BankNo
        {
            get
            {
                int offset = 2;
                byte[] bytes = MessageBody.GetRange(offset, 2).ToArray();
                return ToInt16(bytes);
            }
        }
        public int PatchNo
        {
            get
            {
                int offset = 4;
                byte[] bytes = MessageBody.GetRange(offset, 2).ToArray();
                return ToInt16(bytes);
            }
        }
        public byte[] PatchData
        {
            get
            {
                int offset = 6;
                byte[] bytes = MessageBody.GetRange(offset, 2).ToArray();
                // The length field counts unpacked bytes, and packing adds one byte per seven,
                // rounded up; a 7-byte patch spans 8 body bytes and a 10-byte patch spans 12.
                int dataLen = (ToInt16(bytes) * 8 + 7 - 1) / 7;
                offset += bytes.Length;
                bytes = MessageBody.GetRange(offset, dataLen).ToArray();
                return ZoomSysEx.Convert78(bytes);
            }
        }

        public int CRC
        {
            get
            {
                int offset = 6;
                byte[] bytes = MessageBody.GetRange(offset, 2).ToArray();
                int dataLen = (ToInt16(bytes) * 8 + 7 - 1) / 7;
                offset += bytes.Length;
                offset += dataLen;
                // The CRC starts right after the packed patch data. Its five 7-bit bytes carry 35
                // bits, of which ToInt32 keeps the first 32.
                bytes = MessageBody.GetRange(offset, 5).ToArray();
                return ToInt32(bytes);
            }
        }


        /// <summary>
        /// AdvancedPatchDataDump クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="bytes">byte 配列</param>
        public AdvancedPatchDataDump(byte[] bytes) : base(bytes)
        {
            if (FunctionCode != DefaultFunctionCode)
            {
                throw new ArgumentOutOfRangeException();
            }
        }


        public static bool IsAdvancedPatchDataDump(byte[] bytes, byte deviceID)
        {
            return ZoomSysEx.IsZoomSysEx(bytes, deviceID) 
                && bytes[4] == AdvancedPatchDataDump.DefaultFunctionCode;
        }
    }
}
