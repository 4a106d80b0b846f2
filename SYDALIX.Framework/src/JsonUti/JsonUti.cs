using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace SYDALIX.Framework.JsonUti
{
    /// <summary>
    /// Reads the update server's JSON files (AllZDL2.lst, Download.lst) with JavaScriptSerializer.
    /// </summary>
    public class JsonUti
    {
        public static T JsonToObject<T>(string path)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(File.ReadAllText(path));
        }

        /// <summary>Reads AllZDL2.lst: {"Models": [ {"ModelId": "0x006E0000", ..., "Effects": [ {"Type": "..."} ] } ]}.</summary>
        public AllZDLObject JsonToObject(string path)
        {
            return JsonToObject<AllZDLObject>(path);
        }
    }

    public class AllZDLObject
    {
        public List<Model> Models { get; set; } = new List<Model>();
    }

    /// <summary>One unit model of AllZDL2.lst; generations and regions are hex strings.</summary>
    public class Model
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
        public List<Effect> Effects { get; set; } = new List<Effect>();
    }

    /// <summary>An effect type of a model; Type names its folder on the server.</summary>
    public class Effect
    {
        public string Type { get; set; }
    }

    /// <summary>
    /// Download.lst: a JSON object mapping an effect type (folder name) to whether its file has
    /// been downloaded, e.g. {"DELAY": true}. Unknown types read as false.
    /// </summary>
    public class DownloadStatus : Dictionary<string, bool>
    {
        public new bool this[string type]
        {
            get { return type != null && TryGetValue(type, out var done) && done; }
            set { base[type] = value; }
        }
    }
}
