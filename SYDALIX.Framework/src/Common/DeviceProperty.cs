/*
 * Holds the connected unit's state in one process-wide object reached through Instance(), along
 * with the delegate types used for its events and callbacks. Almost every member is a plain
 * settable property with no checks. Only Synchronizing and NonLockSync have logic: each stores the
 * value and then notifies its event's subscribers. The one lock on offer is patchLock, and none of
 * the properties take it themselves.
 */
using System;
using System.Collections.Generic;
using SYDALIX.Framework.Constant;

namespace SYDALIX.Framework.Common
{
    public delegate void ExceptionHandler(Exception ex);

    /// <summary>
    /// State of the connected unit, shared by every part (one instance per process): identity,
    /// effect (ZDL) and patch (Ptc) support, patch layout and display formats, storage figures
    /// and the synchronisation flags.
    /// </summary>
    public class DeviceProperty
    {
        /// <summary>
        /// Created eagerly by the static initialiser, so Instance() never returns null and every
        /// call returns this same object.
        /// </summary>
        private static readonly DeviceProperty _instance = new DeviceProperty();

        public static DeviceProperty Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Private so that only the class itself can create an instance, which keeps _instance the
        /// only one.
        /// </summary>
        private DeviceProperty()
        {
        }

        public delegate void SynchronizationHandler(bool value);

        /// <summary>Raised with the new value whenever Synchronizing is set.</summary>
        public event SynchronizationHandler SynchronizationChange;

        /// <summary>Raised with the new value whenever NonLockSync is set.</summary>
        public event SynchronizationHandler NonLockSynchronizationChange;

        /// <summary>Held while patch files are read or rewritten.</summary>
        public readonly object patchLock = new object();

        private bool _synchronizing;
        private bool _nonLockSync;

        public bool Synchronizing
        {
            get { return _synchronizing; }
            // The field is written before the event fires, so a handler that reads Synchronizing
            // sees the new value. Handlers run synchronously on the setting thread, and they run
            // on every set, even when the value is unchanged: setting true twice raises the event
            // twice.
            set
            {
                _synchronizing = value;
                SynchronizationChange?.Invoke(value);
            }
        }

        public bool NonLockSync
        {
            get { return _nonLockSync; }
            // Same order as Synchronizing: store first, then notify on every set, whether or not
            // the value changed.
            set
            {
                _nonLockSync = value;
                NonLockSynchronizationChange?.Invoke(value);
            }
        }

        public bool IsConnected { get; set; }
        public bool IsDisconnected { get; set; }

        public byte ComDeviceID { get; set; }
        public int ComDeviceIDFull { get; set; }
        public string ComVersion { get; set; }

        public uint ZDLSupportGen { get; set; }
        public ulong ZDLSupportRegion { get; set; }
        /// <summary>
        /// Starts as 64 zero bytes. Assigning replaces the whole array, so code still holding the
        /// previous array keeps its old contents.
        /// </summary>
        public byte[] ZDLRegionLvl { get; set; } = new byte[64];
        public byte ZDLUseUnitNum { get; set; }

        public uint PtcSupportGen { get; set; }
        public ulong PtcSupportRegion { get; set; }
        public uint PtcUseUnitNum { get; set; }
        public uint PtcOnePatchDataSize { get; set; }
        public uint PtcTotalNumberOfPatches { get; set; }
        public uint PtcNumberOfPatchesInABank { get; set; }
        public uint PtcNumberOfPatchesInAGroup { get; set; }
        public byte PtcOffsetOfGroupNumber { get; set; }
        public byte PtcOffsetOfBankNumber { get; set; }
        public byte PtcOffsetOfPatchNumber { get; set; }
        public byte PtcGroupDispFormat0001 { get; set; }
        public byte PtcGroupDispFormat0010 { get; set; }
        public byte PtcGroupDispFormat0100 { get; set; }
        public byte PtcGroupDispFormat1000 { get; set; }
        public byte PtcBankDispFormat0001 { get; set; }
        public byte PtcBankDispFormat0010 { get; set; }
        public byte PtcBankDispFormat0100 { get; set; }
        public byte PtcBankDispFormat1000 { get; set; }
        public byte PtcPatchDispFormat0001 { get; set; }
        public byte PtcPatchDispFormat0010 { get; set; }
        public byte PtcPatchDispFormat0100 { get; set; }
        public byte PtcPatchDispFormat1000 { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so it can be enumerated before anything fills
        /// it.
        /// </summary>
        public List<GroupDispText> PtcGroupDispText { get; set; } = new List<GroupDispText>();
        public byte PatchDispMode { get; set; }

        public int FDiskfreeTotalSize { get; set; }
        public int FDiskfreeFreeSize { get; set; }
        public int CurrentNumberOfFiles { get; set; }
        public int FfsInforeadNumberOfFiles { get; set; }
        public int FileListSize { get; set; }
    }
}
