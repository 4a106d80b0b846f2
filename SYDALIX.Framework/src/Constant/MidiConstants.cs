using System.Collections.Generic;

namespace SYDALIX.Framework.Constant
{
    /// <summary>
    /// Byte values of the unit's system-exclusive protocol, and the retries and timeouts of the
    /// request and reply exchanges.
    /// </summary>
    public static class MidiConstants
    {
        #region Framing
        public const byte SystemExclusiveStatus = 0xF0;
        public const byte Eox = 0xF7;
        public const byte UniversalSystemExclusive = 0x7E;
        public const byte ManufactureId = 0x52;
        /// <summary>Length of an identity reply: F0 7E ch 06 02 52 d6 d7 d8 d9 v0 v1 v2 v3 F7.</summary>
        public const int IdentityReplyMsgLength = 15;
        /// <summary>Lowest device id byte of a unit this program manages.</summary>
        public const byte MinModelId = 0x58;
        #endregion

        #region Function codes (byte 4)
        public const byte Respondence = 0x00;
        public const byte AdvancedPatchDataInformation = 0x43;
        public const byte AdvancedPatchDataDump = 0x45;
        public const byte SupportZdlInformation = 0x49;
        public const byte SupportPatchInformation = 0x4B;
        public const byte FfsFunctionCode = 0x60;
        #endregion

        #region File system (byte 5 of an FFS message, byte 6 of a data reply)
        public const byte FfsFunctionCodeDataSend = 0x04;
        public const byte FfsRespondenceFileSystemFunctionCode = 0x01;
        public const byte FfsAckRespondence = 0x02;
        public const byte ACK = 0x06;
        public const byte FfsInforeadCommand = 0x20;
        public const byte FDiskfreeCommand = 0x22;
        public const byte FFileFirstCommand = 0x23;
        public const byte FOpen = 0x25;
        public const byte FReadCommand = 0x27;
        public const byte FWriteCommand = 0x28;
        public const byte FFS_O_RDONLY = 0x00;
        public const byte FFS_O_CREATE = 0x01;
        public const int ZFFS_ERR_OK = 0;
        public const int ZFFS_ERR_FILE_NOTFIND = -2;
        #endregion

        #region Exchanges
        /// <summary>Attempts per exchange before it fails.</summary>
        public const int RetryNumber = 3;
        /// <summary>Largest block of file data read or written in one exchange.</summary>
        public const int NumberBlockData = 512;
        /// <summary>Milliseconds to wait for the reply to one message.</summary>
        public const int TimeoutSendMessage = 1000;
        /// <summary>Milliseconds to wait for another operation to end before starting one.</summary>
        public const int TimeoutFunction = 10000;
        /// <summary>Milliseconds a patch write waits for the operations before it, such as a bulk write.</summary>
        public const int TimeoutExtreme = 30000;
        #endregion

        #region Effects
        /// <summary>Id of the placeholder effect shown for a type no server model holds.</summary>
        public const uint DummyEffectID = 0xFFFFFFFF;
        /// <summary>Category bytes of the unit's built-in effects, which have no effect file.</summary>
        public static readonly List<byte> InternalCategories = new List<byte> { 0x00 };
        #endregion
    }
}
