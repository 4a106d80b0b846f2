namespace SYDALIX.Core.PatchFile
{
    public class DllChunkHdrPatch
    {
        /// <summary>
        /// DMS08P,DMS10P
        /// </summary>
        public char[] CkID { get; set; }

        /// <summary>
        /// compressed patch file size.
        /// </summary>
        public int CkSize { get; set; }

    }
}
