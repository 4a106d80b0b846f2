namespace SYDALIX.Framework
{
    /// <summary>Patch layout a unit reports (advanced patch data information).</summary>
    public class PatchSupportInformation
    {
        public uint TotalNumberOfPatches { get; set; }

        public uint NumberOfPatchesPerGroup { get; set; }

        public uint NumberOfPatchesPerBank { get; set; }
    }
}
