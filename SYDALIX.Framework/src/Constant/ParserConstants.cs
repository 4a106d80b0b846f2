namespace SYDALIX.Framework.Constant
{
    /// <summary>
    /// Markers of the 26-byte category records in the effect list file (FLST_SEQ.ZT2). A category
    /// starts with a record beginning with Start and ends with one beginning with End; byte 4 of
    /// both records is taken from the file.
    /// </summary>
    public static class ParserConstants
    {
        public static readonly byte[] Start = { 0x00, 0x00, 0x00 };

        public static readonly byte[] End = { 0xFF, 0xFF, 0xFF };

        public static readonly byte[] StartCategory = Record(Start, 0x10);

        public static readonly byte[] EndCategory = Record(End, 0x20);

        private static byte[] Record(byte[] marker, byte kind)
        {
            var record = new byte[26];
            marker.CopyTo(record, 0);
            record[3] = kind;
            record[4] = 0xFF;
            return record;
        }
    }
}
