/*
 * Builds a patch dump request with function code 0x46, whose 6-byte body holds the group, bank and
 * patch numbers in that order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SYDALIX.Core.Message.Zoom
{
    public class AdvancedPatchDataDumpRequest : ZoomSysEx
    {
        const byte defaultFunctionCode = 0x46;
        public AdvancedPatchDataDumpRequest(byte deviceId, int groupNo, int bankNo, int patchNo)
            : base(deviceId, defaultFunctionCode)
        {
            byte[] bytes = new byte[2];
            // Only the first two bytes of each BitConverter form are kept. On little-endian
            // hardware these are the raw low 16 bits, so 300 becomes 2C 01.
            Buffer.BlockCopy(BitConverter.GetBytes(groupNo), 0, bytes, 0, bytes.Length);
            MessageBody.AddRange(bytes);
            bytes = new byte[2];
            Buffer.BlockCopy(BitConverter.GetBytes(bankNo), 0, bytes, 0, bytes.Length);
            MessageBody.AddRange(bytes);
            bytes = new byte[2];
            Buffer.BlockCopy(BitConverter.GetBytes(patchNo), 0, bytes, 0, bytes.Length);
            MessageBody.AddRange(bytes);
        }
    }
}
