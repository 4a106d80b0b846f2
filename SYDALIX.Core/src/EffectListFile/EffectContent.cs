using System;

namespace SYDALIX.Core.EffectListFile
{
    /// <summary>
    /// 26 Bytes
    /// </summary>
    public class EffectContent
    {
        /// <summary>
        /// 13 Bytes
        /// </summary>
        public char[] FileNameStr { get; set; }

        /// <summary>
        /// 4 Bytes
        /// </summary>
        public char[] VersionStr { get; set; }

        /// <summary>
        /// 1 Byte
        /// </summary>
        public byte Favorite { get; set; }
        
        /// <summary>
        /// 1 Byte
        /// </summary>
        public byte IsLoaded { get; set; }

        /// <summary>
        /// 4 Bytes
        /// 
        /// C^+^ unsigned int
        /// </summary>
        public byte[] TypeNum { get; set; }

        /// <summary>
        /// 3 Bytes
        /// </summary>
        public byte[] Reserve { get; set; }
    }
}
