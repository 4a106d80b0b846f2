namespace SYDALIX.Framework.Constant
{
    /// <summary>
    /// Request templates. Each property returns a new array, since callers write the device id
    /// into byte 3 (and more) and append payloads. Templates without a trailing F7 are headers
    /// the caller completes.
    /// </summary>
    public static class SysExMessageByte
    {
        public static byte[] IdentityRequest
        {
            get { return new byte[] { 0xF0, 0x7E, 0x00, 0x06, 0x01, 0xF7 }; }
        }

        public static byte[] EnterPCAsyncMode
        {
            get { return Zoom(0x52); }
        }

        public static byte[] TerminatePCAsyncMode
        {
            get { return Zoom(0x53); }
        }

        public static byte[] SupportZDLInformationRequest
        {
            get { return Zoom(0x48); }
        }

        public static byte[] SupportPatchInformationRequest
        {
            get { return Zoom(0x4A); }
        }

        public static byte[] AdvancedPatchDataInformationRequest
        {
            get { return Zoom(0x44); }
        }

        /// <summary>F0 52 00 id 46 g g b b p p F7.</summary>
        public static byte[] AdvancedPatchDataDumpRequest
        {
            get { return new byte[] { 0xF0, 0x52, 0x00, 0x00, 0x46, 0, 0, 0, 0, 0, 0, 0xF7 }; }
        }

        /// <summary>Header F0 52 00 id 45 g g b b p p s s; body, CRC and F7 follow.</summary>
        public static byte[] AdvancedPatchDataDump
        {
            get { return new byte[] { 0xF0, 0x52, 0x00, 0x00, MidiConstants.AdvancedPatchDataDump, 0, 0, 0, 0, 0, 0, 0, 0 }; }
        }

        /// <summary>Header F0 52 00 id 4C; the 7-bit edit buffer and F7 follow.</summary>
        public static byte[] EditBufferDump
        {
            get { return new byte[] { 0xF0, 0x52, 0x00, 0x00, 0x4C }; }
        }

        public static byte[] AllPatchDataDump
        {
            get { return Zoom(0x05); }
        }

        public static byte[] PacketProcessed
        {
            get { return Zoom(0x04); }
        }

        public static byte[] FfsInforead
        {
            get { return Ffs(MidiConstants.FfsInforeadCommand, true); }
        }

        public static byte[] FfsAck
        {
            get { return Ffs(0x21, true); }
        }

        public static byte[] FDiskfree
        {
            get { return Ffs(MidiConstants.FDiskfreeCommand, true); }
        }

        /// <summary>Header; the 13-byte name and F7 follow.</summary>
        public static byte[] FFindfirst
        {
            get { return Ffs(MidiConstants.FFileFirstCommand, false); }
        }

        public static byte[] FFindclose
        {
            get { return Ffs(0x24, true); }
        }

        /// <summary>Header; mode (5), reserved (5), the 13-byte name and F7 follow.</summary>
        public static byte[] FOpen
        {
            get { return Ffs(MidiConstants.FOpen, false); }
        }

        /// <summary>Header; the 5-byte file handle and F7 follow.</summary>
        public static byte[] FClose
        {
            get { return Ffs(0x26, false); }
        }

        /// <summary>Header; the file handle, the 7-bit count and F7 follow.</summary>
        public static byte[] FRead
        {
            get { return Ffs(MidiConstants.FReadCommand, false); }
        }

        /// <summary>Header; the file handle, the 7-bit count, the 7-bit data, its CRC and F7 follow.</summary>
        public static byte[] FWrite
        {
            get { return Ffs(MidiConstants.FWriteCommand, false); }
        }

        /// <summary>Header; the 13-byte name and F7 follow.</summary>
        public static byte[] FUnlink
        {
            get { return Ffs(0x29, false); }
        }

        public static byte[] FfsFileListFlush
        {
            get { return Ffs(0x2A, true); }
        }

        private static byte[] Zoom(byte functionCode)
        {
            return new byte[] { 0xF0, 0x52, 0x00, 0x00, functionCode, 0xF7 };
        }

        private static byte[] Ffs(byte subCode, bool closed)
        {
            return closed
                ? new byte[] { 0xF0, 0x52, 0x00, 0x00, MidiConstants.FfsFunctionCode, subCode, 0xF7 }
                : new byte[] { 0xF0, 0x52, 0x00, 0x00, MidiConstants.FfsFunctionCode, subCode };
        }
    }
}
