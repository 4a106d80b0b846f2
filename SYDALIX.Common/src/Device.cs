/*
 * Tracks MIDI device presence and connects to it, or in simulation mode fakes a connected unit
 * from files on disk. The static ConnectDevice path fills the shared DeviceProperty: when
 * TextConst.IsRealDevice is false it copies simulator files into application folders, sets fixed
 * identifiers, then overrides capability fields from the matching model in Effecter's list.
 * RegisterUsbDeviceNotification subscribes a window to USB interface events, and
 * HandleDeviceChange compares the MIDI input count with the last one seen to call Connect or
 * DisconnectDevice on the ICommon instance. Connect retries and reports final failure through
 * ConnectException.
 */
namespace SYDALIX.Common
{
    using SYDALIX.Common.InterfaceCommon;
    using SYDALIX.Core.Helper;
    using SYDALIX.Core.ObjectComponent;
    using SYDALIX.Framework.Common;
    using SYDALIX.Framework.Constant;
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using SYDALIX.Multimedia.Midi;

    public class Device
    {
        private const int WM_DEVICECHANGE = 537;
        private const int DBT_DEVICEARRIVAL = 32768;
        private const int DBT_DEVICEQUERYREMOVE = 32769;
        private const int DBT_DEVICEQUERYREMOVEFAILED = 32770;
        private const int DBT_DEVICEREMOVEPENDING = 32771;
        private const int DBT_DEVICEREMOVECOMPLETE = 32772;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        /// <summary>
        /// Shared by every Device and the static methods; its IsConnected decides whether a device
        /// change leads to Connect or DisconnectDevice.
        /// </summary>
        private static DeviceProperty _property = DeviceProperty.Instance();
        public ExceptionHandler ConnectException;
        private int lastDeviceCount;
        /// <summary>
        /// Simulated send duration in milliseconds; public and mutable, so a change affects every
        /// later SimulateSendMessage call.
        /// </summary>
        public static int SendMessageTime = 100;
        public static readonly object _simulationLock = new object();
        private readonly ICommon interactSys;
        private Task task;

        public Device(int midiInCount, ICommon interactSys)
        {
            FunctionCommons.LogDebugMethodStart();
            // Seeds the count the first WM_DEVICECHANGE compares against; a stale count makes that
            // first message look like an insert or a removal.
            this.lastDeviceCount = midiInCount;
            this.interactSys = interactSys;
        }

        public static bool ConnectDevice()
        {
            try
            {
                // With a real device nothing is done here and the current IsConnected is returned
                // unchanged; only the simulation path sets it to true.
                if (!TextConst.IsRealDevice)
                {
                    _property.IsConnected = true;
                    CopyFileFromDeviceToFolder();
                    SetDeviceProperties();
                }
                return _property.IsConnected;
            }
            catch (Exception exception)
            {
                LogProvider.Instance.WriteLog("ConnectDevice()" + exception, Framework.Constant.LogLevels.Error, Framework.Constant.LogModules.UNKNOWN);
                return false;
            }
        }

        private static void SetDeviceProperties()
        {
            _property.ComDeviceID = 110;
            _property.ComDeviceIDFull = 0x6e0000;
            _property.ComVersion = "1.00";
            if (!TextConst.IsRealDevice)
            {
                _property.ZDLSupportGen = 1;
                _property.ZDLSupportRegion = 1L;
                _property.ZDLRegionLvl = new byte[0x40];
                _property.ZDLRegionLvl[0] = 0x80;
                _property.ZDLUseUnitNum = 9;
            }
            Effecter effecter = new Effecter();
            // Each ModelId is parsed and compared with ComDeviceIDFull; when none matches, the
            // fixed values set above remain. Each model field overrides only when present, so a
            // model without PtcGeneration leaves PtcSupportGen at its previous value.
            ALLZDLModel model = effecter.ALLZDLModel.FirstOrDefault(x => FunctionCommons.ParseModelIDStr(x.ModelId) == _property.ComDeviceIDFull);
            if (model != null)
            {
                if (!string.IsNullOrEmpty(model.ZDLGeneration))
                {
                    _property.ZDLSupportGen = (uint) FunctionCommons.ParseHexString(model.ZDLGeneration, true);
                }
                if (!string.IsNullOrEmpty(model.ZDLSupportRegions))
                {
                    _property.ZDLSupportRegion = (uint) FunctionCommons.ParseHexString(model.ZDLSupportRegions, true);
                }
                if (model.ZDLRegionLevels != null)
                {
                    _property.ZDLRegionLvl = model.ZDLRegionLevels.Select(x => (byte) x).ToArray();
                }
                if (model.ZDLMaxNumOfUnit.HasValue)
                {
                    // Only the low byte is kept: a maximum of 260 (0x104) becomes 4.
                    _property.ZDLUseUnitNum = (byte) (model.ZDLMaxNumOfUnit.Value & 0xff);
                }
                if (!string.IsNullOrEmpty(model.PtcGeneration))
                {
                    _property.PtcSupportGen = (uint) FunctionCommons.ParseHexString(model.PtcGeneration, true);
                }
                if (!string.IsNullOrEmpty(model.PtcSupportRegions))
                {
                    _property.PtcSupportRegion = (ulong) FunctionCommons.ParseHexString(model.PtcSupportRegions, true);
                }
                if (model.PtcMaxNumOfUnit.HasValue)
                {
                    _property.PtcUseUnitNum = (uint) model.PtcMaxNumOfUnit.Value;
                }
            }
        }

        private static void CopyFileFromDeviceToFolder()
        {
            try
            {
                // A relative path, so the simulator folder is resolved against the process's
                // current directory.
                DirectoryInfo folder = new DirectoryInfo("G5n_Device_Simulator");
                FileInfo[] files = folder.GetFiles("*.*");
                int index = 0;
                // The patch-effect folder is cleared before copying so files from an earlier run
                // do not linger there; the other target folders are not cleared.
                StaticMethod.DeleteFolder(TextConst.FolderPatchEffect, false);
                foreach (FileInfo file in files)
                {
                    // Substrings of the whole name are tested in this order, so a name containing
                    // both ZT2 and png goes only to the patch-effect folder; files matching none
                    // are skipped.
                    if (file.Name.Contains("ZT2"))
                    {
                        FunctionCommons.SafeCopyFile(file.FullName, Path.Combine(TextConst.FolderPatchEffect, file.Name), true);
                    }
                    else if (file.Name.Contains("png") || file.Name.Contains("gif"))
                    {
                        FunctionCommons.SafeCopyFile(file.FullName, Path.Combine(TextConst.folderServer, file.Name), true);
                    }
                    else if (file.Name.Contains("zptc"))
                    {
                        // .zptc files are renamed by their position among matches in the GetFiles
                        // result: the first becomes "0 - .zptc", the next "1 - .zptc", and so on.
                        FunctionCommons.SafeCopyFile(file.FullName, Path.Combine(TextConst.folderPatchDump, index + " - .zptc"), true);
                        index++;
                    }
                }
            }
            catch (Exception exception)
            {
                LogProvider.Instance.WriteLog("ConnectDevice()" + exception, Framework.Constant.LogLevels.Error, Framework.Constant.LogModules.UNKNOWN);
            }
        }

        public static void SimulateSendMessage()
        {
            // Holding the lock through the sleep serialises simulated sends: three concurrent
            // callers with SendMessageTime 100 finish after about 100, 200 and 300 ms.
            lock (_simulationLock)
            {
                Thread.Sleep(SendMessageTime);
            }
        }

        public static IntPtr RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            FunctionCommons.LogDebugMethodStart();
            DevBroadcastDeviceinterface structure = new DevBroadcastDeviceinterface {
                DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
                Reserved = 0,
                ClassGuid = GUID_DEVINTERFACE_USB_DEVICE,
                Name = 0
            };
            // Size must be set after building the struct because the API checks it. The system
            // copies the filter during the registration, so the unmanaged buffer is freed after it.
            structure.Size = Marshal.SizeOf(structure);
            IntPtr ptr = Marshal.AllocHGlobal(structure.Size);
            try
            {
                Marshal.StructureToPtr(structure, ptr, true);
                // Flags 0 makes the recipient a window handle, so notifications arrive as
                // WM_DEVICECHANGE messages to that window; a zero handle is returned on failure.
                return RegisterDeviceNotification(windowHandle, ptr, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero and leaves handled untouched, so the message still reaches other
        /// handlers.
        /// </summary>
        public IntPtr HandleDeviceChange(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // Every subtype of WM_DEVICECHANGE triggers a recount, not just arrival and removal.
            if (msg == WM_DEVICECHANGE)
            {
                // The recount runs through QueueAction on this.task instead of on the message
                // thread; _lock makes reading, comparing and updating lastDeviceCount one step
                // even if queued actions overlap.
                FunctionCommons.QueueAction(ref this.task, delegate {
                    int deviceCount;
                    lock (this._lock)
                    {
                        deviceCount = InputDevice.DeviceCount;
                        try
                        {
                            // Last count 2 and now 1 is a removal; disconnect happens only when
                            // connected and InputDeviceID is below zero, so a removal while it is
                            // non-negative keeps the connection.
                            if (deviceCount < this.lastDeviceCount)
                            {
                                FunctionCommons.LogDebugMethod("MIDI remove");
                                FunctionCommons.LogDebugMethod("Input id:" + this.interactSys.InputDeviceID);
                                if (_property.IsConnected && (this.interactSys.InputDeviceID < 0))
                                {
                                    this.interactSys.DisconnectDevice();
                                }
                            }
                            else if (deviceCount > this.lastDeviceCount)
                            {
                                FunctionCommons.LogDebugMethod("MIDI insert");
                                if (!_property.IsConnected)
                                {
                                    this.Connect();
                                }
                            }
                            else
                            {
                                FunctionCommons.LogDebugMethod("Input id:" + this.interactSys.InputDeviceID);
                            }
                        }
                        catch (Exception exception)
                        {
                            FunctionCommons.LogError(exception);
                        }
                        // Updated even when a branch threw, so the same change is not acted on
                        // again by the next message.
                        this.lastDeviceCount = deviceCount;
                    }
                });
            }
            return IntPtr.Zero;
        }

        [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);
        public void Connect()
        {
            Exception exception = null;
            // Each failed attempt disconnects and pauses 50 ms before the next; a success returns
            // at once without raising ConnectException.
            for (int i = 0; i < MidiConstants.RetryNumber; i++)
            {
                try
                {
                    this.interactSys.ConnectDevice(TextConst.IsFirstConnectDevice);
                    return;
                }
                catch (Exception ex)
                {
                    FunctionCommons.LogError(ex);
                    exception = ex;
                    // Unwraps to the innermost exception so the handler gets the root cause, not
                    // the wrappers.
                    while (exception.InnerException != null)
                    {
                        exception = exception.InnerException;
                    }
                    this.interactSys.DisconnectDevice();
                    Thread.Sleep(50);
                }
            }
            // Reached only when every attempt failed; the handler gets the innermost exception of
            // the last attempt, or null when RetryNumber is zero or less.
            if (this.ConnectException != null)
            {
                this.ConnectException(exception);
            }
        }

        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);
        private readonly object _lock = new object();

        /// <summary>
        /// Managed mirror of the Win32 DEV_BROADCAST_DEVICEINTERFACE header; field order and types
        /// must match the native layout, with Name occupying the first character of the
        /// variable-length name.
        /// </summary>
        private struct DevBroadcastDeviceinterface
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Name;
        }
    }
}
