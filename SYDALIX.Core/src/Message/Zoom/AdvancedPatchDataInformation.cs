/*
 * Parses the Zoom patch information reply, function code 0x43. Its body begins with four 2-byte
 * 7-bit fields: total patch count, size of one patch, patches per group and patches per bank. The
 * constructor copies the raw pairs in that order, and each property decodes its pair through
 * ToInt16 on every read.
 */
using System;
using System.Linq;

namespace SYDALIX.Core.Message.Zoom
{
    public class AdvancedPatchDataInformation : ZoomSysEx
    {
        private const byte defaultFunctionCode = 0x43;
        public static byte DefaultFunctionCode { get { return defaultFunctionCode; } }

        private byte[] totalNumberOfPatches;
        private byte[] onePatchDataSize;
        private byte[] patchPerGroup;
        private byte[] patchPerBank;

        public short TotalNumberOfPatches { get { return ToInt16(totalNumberOfPatches); } }
        public short OnePatchDataSize { get { return ToInt16(onePatchDataSize); } }
        public short PatchPerGroup { get { return ToInt16(patchPerGroup); } }
        public short PatchPerBank { get { return ToInt16(patchPerBank); } }

        /// <summary>
        /// AdvancedPatchDataInformation クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="bytes">byte 配列</param>
        public AdvancedPatchDataInformation(byte[] bytes) : base(bytes)
        {
            // The base constructor has already checked the SysEx framing and the 0x52 header, so
            // only the function code is left to check here.
            if (FunctionCode != DefaultFunctionCode)
            {
                throw new ArgumentOutOfRangeException();
            }

            var msg = this.MessageBody.ToArray();
            int offset = 0;
            this.totalNumberOfPatches = new byte[2];
            // Buffer.BlockCopy throws ArgumentException when the body holds fewer than the 8 bytes
            // these four copies read, so a short reply fails here in the constructor.
            Buffer.BlockCopy(msg, offset, this.totalNumberOfPatches, 0, this.totalNumberOfPatches.Length);
            offset += this.totalNumberOfPatches.Length;

            this.onePatchDataSize = new byte[2];
            Buffer.BlockCopy(msg, offset, this.onePatchDataSize, 0, this.onePatchDataSize.Length);
            offset += this.onePatchDataSize.Length;

            this.patchPerGroup = new byte[2];
            Buffer.BlockCopy(msg, offset, this.patchPerGroup, 0, this.patchPerGroup.Length);
            offset += this.patchPerGroup.Length;

            this.patchPerBank = new byte[2];
            Buffer.BlockCopy(msg, offset, this.patchPerBank, 0, this.patchPerBank.Length);

        }

        public static bool IsAdvancedPatchDataInformation(byte[] bytes, byte deviceID)
        {
            return ZoomSysEx.IsZoomSysEx(bytes, deviceID) 
                && bytes[4] == AdvancedPatchDataInformation.DefaultFunctionCode;
        }
    }
}
