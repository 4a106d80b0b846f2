using System;
using System.Configuration;
using System.IO;
using System.Text;

namespace SYDALIX.Framework.Constant
{
    /// <summary>
    /// Folders, file patterns, colours, flags and the patch layout shared by all parts. The
    /// folders live under the user's application-data folder and may be reassigned (tests point
    /// them at temporary folders).
    /// </summary>
    public static class TextConst
    {
        /// <summary>The program's data folder.</summary>
        public static string ResourcePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                         "SYDALIX",
                                                         "EffectManager");

        /// <summary>Local copy of the update server's effect library (AllZDL2.lst, Download.lst, one folder per effect type).</summary>
        public static string folderServer = Path.Combine(ResourcePath, "Server");

        /// <summary>Mirror of the unit's files (FLST_SEQ.ZT2, .ZD2 effects, patches to write).</summary>
        public static string FolderPatchEffect = Path.Combine(ResourcePath, "Device");

        /// <summary>Patches dumped from the unit, one .zptc per patch.</summary>
        public static string folderPatchDump = Path.Combine(ResourcePath, "PatchDump");

        /// <summary>The local patch pool: groups and patches.</summary>
        public static string folderPatchPool = Path.Combine(ResourcePath, "PatchPool");

        /// <summary>Backups of all patches, one folder each, inside the pool.</summary>
        public static string folderPatchBackup = Path.Combine(folderPatchPool, "Backup");

        public static string folderTemp = Path.Combine(ResourcePath, "Temp");

        public static string folderDatabackupTemp = Path.Combine(ResourcePath, "DataBackupTemp");

        public static string fldTmpPtcList = Path.Combine(folderTemp, "PatchList");

        public static string fldTmpPtcPool = Path.Combine(folderTemp, "PatchPool");

        public static string ConfigFilePath = Path.Combine(ResourcePath, "Settings.xml");

        public static string PatchFilePattern = "*.zptc";

        /// <summary>{0}: patch index, {1}: patch name.</summary>
        public static string PatchFileFormat = "{0} - {1}.zptc";

        /// <summary>Picture of the unit, looked up in folderServer.</summary>
        public static string Icon = "device.png";

        public static string BGColorLight = "#3C3C3C";

        public static string BGColorDark = "#333333";

        public static string[] ColorPatchList = { "#FF8C00", "#1E90FF", "#32CD32", "#DC143C" };

        /// <summary>Shift-JIS, the encoding of every text the unit stores.</summary>
        public static Encoding TextEncoding = Encoding.GetEncoding(932);

        /// <summary>True: talk to a MIDI unit; false: the simulated-device mode. App.config key IsRealDevice.</summary>
        public static bool IsRealDevice = !bool.TryParse(ConfigurationManager.AppSettings["IsRealDevice"], out var real) || real;

        /// <summary>True when the unit's patch layout is mapped onto the layout below.</summary>
        public static bool IsOtherDevice;

        public static bool FirstConnect = true;

        public static bool RefreshUi;

        public static bool IsConnectedServer;

        public static bool IsFirstConnectDevice = true;

        public static uint totalNumberOfPatches = 200;

        public static uint onePatchDataSize = 1024;

        public static uint numberOfPatchesInGroup = 8;

        public static uint numberOfPatchesInBank = 4;
    }
}
