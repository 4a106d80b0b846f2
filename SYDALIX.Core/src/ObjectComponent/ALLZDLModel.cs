/*
 * Plain data holders for describing a model and its effects. ALLZDLModel records, separately for
 * ZDL and Ptc, a generation, an optional maximum unit count and the supported regions, plus ZDL
 * region levels and the model's list of effect pools. EffectPool describes one effect: its bank
 * type, name and version text, comments, state flags, numeric id, image, color and file name.
 */
using System.Collections.Generic;

namespace SYDALIX.Core.ObjectComponent
{
    public class ALLZDLModel
    {       
        public string ModelId { get; set; }

        public string ModelName { get; set; }

        public string ZDLGeneration { get; set; }

        public int? ZDLMaxNumOfUnit { get; set; }

        public string ZDLSupportRegions { get; set; }

        public int[] ZDLRegionLevels { get; set; }

        public string PtcGeneration { get; set; }

        public int? PtcMaxNumOfUnit { get; set; }

        public string PtcSupportRegions { get; set; }

        /// <summary>
        /// Effect enum type and Pool mapping
        /// </summary>
        public List<EffectPool> ListEffectPools { get; set; }

    }

    public class EffectPool
    {
        /// <summary>
        /// Returns a placeholder effect with type and name "UNKNOWN", version "0.00", an empty
        /// comment, black color, and its id taken from MidiConstants.DummyEffectID.
        /// </summary>
        public static EffectPool DummyEffect(uint id)
        {
            return new EffectPool("UNKNOWN","UNKNOWN","0.00",""){color=System.Drawing.Color.Black,id=SYDALIX.Framework.Constant.MidiConstants.DummyEffectID};
        }

        public EffectPool() { }

        /// <summary>
        /// Sets only the four text fields, so every flag stays false, id stays 0, and image and
        /// filename stay null.
        /// </summary>
        public EffectPool(string type, string effectname, string version, string comment)
        {
            this.Effectname = effectname;
            this.type = type;
            this.version = version;
            this.comment = comment;
        }
        /// <summary>
        /// BANK
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// エフェクト名
        /// </summary>
        public string Effectname { get; set; }

        /// <summary>
        /// バージョンのみ
        /// </summary>
        public string version { get; set; }

        public bool isNew { get; set; }

        public string comment { get; set; }

        public bool isFavorit { get; set; }

        public bool IsRemove { get; set; }

        public bool IsCompatible { get; set; }

        public uint id { get; set; }

        public bool IsDownloaded { get; set; }

        public string commentjp { get; set; }

        public System.Windows.Media.Imaging.BitmapImage ImageEffect { get; set; }

        public System.Drawing.Color color { get; set; }

        public string filename { get; set; }
    }
}
