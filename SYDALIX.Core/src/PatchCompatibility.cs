/*
 * Plain holder for a patch's generation, supported-region value and unit count.
 */
namespace SYDALIX.Core
{
    public class PatchCompatibility
    {
        public uint Gen { get; set; }

        public ulong SupportRegion { get; set; }

        public uint UseUnitNum { get; set; }
    }
}
