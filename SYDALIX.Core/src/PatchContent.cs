/*
 * Pairs a patch's raw bytes with its group, bank and patch offsets.
 */
namespace SYDALIX.Core
{
    public class PatchContent
    {
        public uint GroupOffset { get; set; }

        public uint BankOffset { get; set; }

        public uint PatchOffset { get; set; }

        public byte[] PatchBytes { get; set; }
    }
}
