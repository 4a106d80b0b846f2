using System;
using System.Collections.Generic;
using System.IO;
using SYDALIX.Core.ObjectComponent;

namespace SYDALIX.Common.InterfaceCommon
{
    /// <summary>
    /// Every job the app runs on the unit: the link, the mirror folders of its effect list and
    /// patches, and the update checks.
    /// </summary>
    public interface ICommon
    {
        /// <summary>Raised with true once a connect has finished, with false when the link ends.</summary>
        event Action<bool> DeviceChanged;

        /// <summary>Raised with the slot's group, bank and patch offsets when its dump file changed.</summary>
        event Action<uint, uint, uint> PatchDataChanged;

        /// <summary>Raised with the number of patches written and the batch total when a restore ends.</summary>
        event Action<int, int> RestoreEnded;

        /// <summary>-1 while no MIDI input is open.</summary>
        int InputDeviceID { get; }

        void ConnectDevice(bool isFirst);

        void DisconnectDevice();

        void NotificationFolderDevice();

        void GetIconDevice();

        string GetDeviceName();

        void EmptyFile(string folder);

        bool CheckAppVersion();

        bool CheckDeviceVersion(int deviceId);

        List<EffectRows> CheckUpdateEffect();

        /// <summary>action: 0 remove, 1 add new, 2 restore.</summary>
        void UpdateFileZT2(uint id, int action);

        void EditFavoriteZdlOnZdlList(string listPath, uint id, byte favorite);

        void UpdatePatchName(string path, string name);

        void UpdatePatchComment(string path, string comment, bool isEnglish);

        void SelectPatch(string path);

        void AddRestoreFiles(string[] paths, int total);

        void StartMultiPatchDump();

        string GetPatchFileName(DirectoryInfo dir, uint index);
    }
}
