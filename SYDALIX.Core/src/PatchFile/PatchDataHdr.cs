using System.Collections.Generic;

namespace SYDALIX.Core.PatchFile
{
    /// <summary>
    /// Parsed patch file: compatibility fields, name, both comments, one effect type per slot and
    /// the edit buffer.
    /// </summary>
    public class PatchDataHdr
    {
        /// <summary>
        /// Generation bits, compared with DeviceProperty.PtcSupportGen.
        /// </summary>
        public uint Gen { get; set; }

        /// <summary>
        /// Number of units the patch uses, compared with DeviceProperty.PtcUseUnitNum.
        /// </summary>
        public uint UseUnitNum { get; set; }

        /// <summary>
        /// Region bits, compared with DeviceProperty.PtcSupportRegion.
        /// </summary>
        public ulong SupportRegion { get; set; }

        public string PatchNameStr { get; set; } = "";

        public TextCkJapanesePatch TextCkJapanesePatch { get; set; } = new TextCkJapanesePatch { Str = new char[0] };

        public TextCkEnglishPatch TextCkEnglishPatch { get; set; } = new TextCkEnglishPatch { Str = new char[0] };

        /// <summary>
        /// Comment text up to the first NUL; setting it replaces the chunk's characters.
        /// </summary>
        public string TextCkJpStr
        {
            get { return new string(TextCkJapanesePatch.Str).Split('\0')[0]; }
            set { TextCkJapanesePatch.Str = value.ToCharArray(); }
        }

        public string TextCkEnStr
        {
            get { return new string(TextCkEnglishPatch.Str).Split('\0')[0]; }
            set { TextCkEnglishPatch.Str = value.ToCharArray(); }
        }

        /// <summary>
        /// Effect type per slot: 0 empty, 1 same as the slot before, else an effect id.
        /// </summary>
        public List<uint> Type { get; set; } = new List<uint>();

        public EditBufferCk EditBufferCk { get; set; }
    }
}
