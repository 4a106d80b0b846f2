/*
 * Drives a MIDI device through request and reply SysEx exchanges, and raises received patch dumps
 * as events. The constructor opens both ports and starts recording. Every incoming SysEx then
 * lands in InDeviceOnSysExMessageReceived, which routes patch dumps to ForwardPatchDump and stores
 * any other message in _replyReturn while pulsing _repLock. SendMessage sends a frame while
 * holding a handshake lock and waits on that lock for the pulse; the Check… helpers wrap it in
 * retry loops that validate the stored reply and decode its fields. Public operations hold
 * _sequenceLock for their whole message sequence, so exchanges from different callers do not
 * interleave. SendMessage refuses to send unless connecting or connected is set, so Connect has to
 * succeed before other exchanges go out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

using SYDALIX.Core.Message.Zoom;
using SYDALIX.Core.PatchFile;
using SYDALIX.Framework;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using SYDALIX.Framework.JsonUti;
using SYDALIX.Multimedia.Midi;

namespace SYDALIX.Core
{
    /// <summary>
    /// Owns one input and one output device for its lifetime; Dispose closes both and sets them to
    /// null.
    /// </summary>
    public class MidiInteract : IDisposable
    {
        #region Fields

        /// <summary>
        /// Null after Dispose; InputDeviceID reports -1 from then on.
        /// </summary>
        private InputDevice inDevice;

        /// <summary>
        /// Sends every request frame in SendMessage; null after Dispose.
        /// </summary>
        private OutputDevice outDevice;

        /// <summary>
        /// Shared singleton that supplies ComDeviceID for patch and disconnect requests and
        /// PtcOnePatchDataSize for patch bodies. It also holds FileListSize, which
        /// ReadStorageDataListFromDevice records and WriteFileList pads to.
        /// </summary>
        private readonly DeviceProperty _property = DeviceProperty.Instance();

        /// <summary>
        /// Handshake lock for ordinary replies: SendMessage holds it while sending and waits on it,
        /// and the receive callback takes it to replace _replyReturn and pulse.
        /// </summary>
        private readonly object _repLock = new object();
        /// <summary>
        /// Serializes whole multi-message operations between the public methods and Dispose, so one
        /// caller's exchange cannot consume another caller's reply.
        /// </summary>
        private readonly object _sequenceLock = new object();
        /// <summary>
        /// Handshake lock for patch dump requests: SendPatchDataDumpRequest waits on it, and
        /// ForwardPatchDump pulses it when a dump matches _deviceId and _patchNumber.
        /// </summary>
        private readonly object _patchDumpRepLock = new object();
        /// <summary>
        /// Held by GetPatch while it sets _deviceId and _patchNumber and waits for the dump that
        /// answers them.
        /// </summary>
        private readonly object _patchDumpLock = new object();

        /// <summary>
        /// Last non-dump SysEx received. It is replaced on each arrival whether or not anyone is
        /// waiting, so the retry loops read whatever arrived most recently.
        /// </summary>
        private List<byte> _replyReturn;
        /// <summary>
        /// Result of the last SendMessage(byte[]) call: true when a reply pulse came within
        /// TimeoutSendMessage. The Check… loops read it right after sending.
        /// </summary>
        private volatile bool _isMessageReturn;

        /// <summary>
        /// Set once by Dispose under _sequenceLock; checked by the public methods and by
        /// SendMessage before sending.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// connected is set by a completed Connect and cleared by Disconnect; connecting is raised
        /// during both so that SendMessage still sends while connected is false.
        /// </summary>
        private bool connected, connecting;

        /// <summary>
        /// Group, bank and patch offset bytes, two each, of the last GetPatch request; compared
        /// with bytes 5 to 10 of each incoming dump.
        /// </summary>
        private byte[] _patchNumber = new byte[6] { 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Frame most recently handed to the output device.
        /// </summary>
        private SysExMessage _sysExMessage;

        /// <summary>
        /// Patch layout as the device reports it in CheckAdvancedPatchDataInforMsgReceived. It is
        /// stored before any rewrite, so ForwardPatchDump converts dump offsets from the device's
        /// own layout.
        /// </summary>
        private readonly PatchSupportInformation _realPSI;

        /// <summary>
        /// Dispatcher of a dedicated thread. Patch dump events are raised on it so subscribers
        /// never run on the MIDI callback thread. Dispose shuts it down.
        /// </summary>
        private Dispatcher _dumpDispatcher;
        /// <summary>
        /// Set once _dumpDispatcher is captured. ForwardPatchDump waits for it, so a dump that
        /// arrives right after recording starts is still raised.
        /// </summary>
        private readonly ManualResetEventSlim _dumpDispatcherReady = new ManualResetEventSlim();
        #endregion
        /// <summary>
        /// Offsets arrive in the layout the caller sees (TextConst's when IsOtherDevice is set);
        /// content is the 8-bit patch body after 7-bit decoding.
        /// </summary>
        public delegate void PatchDataDumpReceivedHandler(uint groupNo, uint bankNo, uint patchNo, byte[] content);

        /// <summary>
        /// Receives the raw handles of the opened devices; DisposeDevices can close them later by
        /// these values.
        /// </summary>
        public delegate void InitializedHandler(long inputHandle, long outputHandle);

        /// <summary>
        /// Queued to the dump dispatcher thread, not raised on the MIDI thread, for each dump that
        /// passes its CRC check while a subscriber is attached, including dumps no GetPatch asked
        /// for.
        /// </summary>
        public event PatchDataDumpReceivedHandler PatchDataDumpReceived;

        public int InputDeviceID => this.inDevice == null ? -1 : Convert.ToInt32(this.inDevice.DeviceID);

        /// <summary>
        /// Device ID the pending GetPatch request went to; a dump must carry it at byte 3 to
        /// release the waiting request.
        /// </summary>
        private byte _deviceId;

        /// <summary>
        /// MIDI class initialize
        /// </summary>
        /// <param name="inputDeviceID">input device ID</param>
        /// <param name="outputDeviceID">output device ID</param>
        /// <param name="handler">object class returns with InputDevice and OutputDevice</param>
        public MidiInteract(int inputDeviceID, int outputDeviceID, InitializedHandler handler)
        {
            FunctionCommons.LogDebugMethodStart();

            try
            {
                // The output is opened before the input; if either throws, the catch disposes
                // whatever was opened and rethrows.
                this.outDevice = new OutputDevice(outputDeviceID);
                this.inDevice = new InputDevice(inputDeviceID);
                this._realPSI = new PatchSupportInformation();

                // The handler sees the handles before any callback is attached or recording
                // starts.
                handler?.Invoke(this.inDevice.Handle.ToInt64(), this.outDevice.Handle.ToInt64());

                this.inDevice.SysExMessageReceived += this.InDeviceOnSysExMessageReceived;
                this.inDevice.Error += this.ErrorHandling;

                // Starts delivering SysEx to InDeviceOnSysExMessageReceived on the input device's
                // thread; the handlers are attached first so early messages reach them.
                this.inDevice.StartRecording();

                // Run the dispatcher for patch dump notifications
                Task.Run(() =>
                {
                    // Runs on a pool thread: it captures that thread's dispatcher, signals
                    // readiness, then blocks in the dispatcher loop until Dispose calls
                    // BeginInvokeShutdown.
                    _dumpDispatcher = Dispatcher.CurrentDispatcher;
                    _dumpDispatcherReady.Set();
                    System.Windows.Threading.Dispatcher.Run();
                });

            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                // Dispose closes whatever opened before the failure; the exception is rethrown
                // wrapped with the same message.
                this.Dispose();
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();
            }
        }

        /// <summary>
        /// Called by the input device on a device error. It marks the shared property disconnected
        /// and disposes, so later operations find disposed set; Dispose may first wait for an
        /// operation holding _sequenceLock.
        /// </summary>
        private void ErrorHandling(object sender, SYDALIX.Multimedia.ErrorEventArgs e)
        {
            _property.IsConnected = false;
            FunctionCommons.LogError(e.Error);
            this.Dispose();
        }

        /// <summary>
        /// Runs on the MIDI input thread for every SysEx message.
        /// </summary>
        private void InDeviceOnSysExMessageReceived(object sender, SysExMessageEventArgs e)
        {
            FunctionCommons.LogDebugMethod($"Received message at thread {Thread.CurrentThread.ManagedThreadId}: {BitConverter.ToString(e.Message.GetBytes())}");
            var recvMessage = e.Message.GetBytes();
            // Patch dumps never touch _replyReturn, so a dump arriving mid-exchange cannot be
            // taken for the reply that exchange is waiting for.
            if (IsCorrectReplyPatchDumpMessage(recvMessage))
            {
                ForwardPatchDump(recvMessage);
            }
            else
            {
                lock (_repLock)
                {
                    // The replace and pulse happen under _repLock. A waiting SendMessage holds
                    // that lock until Monitor.Wait releases it, so the pulse wakes only a waiter
                    // already in Wait. A reply with no waiter is stored but signals nothing.
                    _replyReturn = new List<byte>(recvMessage);
                    Monitor.Pulse(_repLock);
                }
            }
        }

        /// <summary>
        /// Closes devices by raw handle, such as the ones passed to InitializedHandler, without
        /// needing an instance. A zero handle is skipped. A failing close is logged as a warning
        /// rather than thrown, so the output is still closed when the input close fails.
        /// </summary>
        public static void DisposeDevices(long inputHandle, long outputHandle)
        {
            FunctionCommons.LogDebugMethodStart();
            if (inputHandle != 0)
            {
                try
                {
                    InputDevice.Close((IntPtr)inputHandle);
                    FunctionCommons.LogDebugMethod("Disposed input device" + inputHandle);
                }
                catch (Exception ex)
                {
                    LogProvider.Instance.WriteLog("Dispose input device", ex, LogLevels.Warning);
                }
            }

            if (outputHandle != 0)
            {
                try
                {
                    OutputDevice.Close((IntPtr)outputHandle);
                    FunctionCommons.LogDebugMethod("Disposed output device" + outputHandle);
                }
                catch (Exception ex)
                {
                    LogProvider.Instance.WriteLog("Dispose output device", ex, LogLevels.Warning);
                }
            }

            FunctionCommons.LogDebugMethodEnd();
        }

        /// <summary>
        /// Repeat calls return at the disposed check. Taking _sequenceLock makes Dispose wait until
        /// an operation running on another thread finishes before the ports are closed under it.
        /// </summary>
        public void Dispose()
        {
            lock (_sequenceLock)
            {
                if (this.disposed)
                {
                    return;
                }
                this.disposed = true;

                FunctionCommons.LogDebugMethodStart();

                if (this.inDevice != null)
                {
                    try
                    {
                        // Each close step catches and logs its own exception, so one failing step
                        // does not stop the rest.
                        this.inDevice.StopRecording();
                    }
                    catch (Exception ex)
                    {
                        FunctionCommons.LogError(ex);
                    }

                    try
                    {
                        this.inDevice.Close();
                    }
                    catch (Exception ex)
                    {
                        FunctionCommons.LogError(ex);
                    }

                    this.inDevice = null;
                }

                try
                {
                    if (this.outDevice != null)
                    {
                        this.outDevice.Close();
                    }
                }
                catch (Exception ex)
                {
                    FunctionCommons.LogError(ex);
                }
                this.outDevice = null;

                try
                {
                    // Queued behind the dump notices already posted, which still reach subscribers.
                    this._dumpDispatcher?.BeginInvokeShutdown(DispatcherPriority.Background);
                }
                catch (Exception ex)
                {
                    FunctionCommons.LogError(ex);
                }

                FunctionCommons.LogDebugMethodEnd();
            }
        }

        #region Check message

        /// <summary>
        /// Returns false for IDs below MinModelId. Returns true when any model listed in
        /// AllZDL2.lst under folderServer has this ID in bits 16–23 of its parsed model ID; for
        /// example, 0x5A0100 gives (0x5A0100 &amp; 0xFF0000) &gt;&gt; 16 = 0x5A. With no match it
        /// throws NotSupportedException, which ends GetDeviceInfo's retry loop with that exception.
        /// The list is read through JsonToObject on every call.
        /// </summary>
        private bool IsDeviceCompatibility(byte deviceId)
        {
            if (deviceId < MidiConstants.MinModelId)
            {
                return false;
            }

            var allZdlFilePath = Path.Combine(TextConst.folderServer, "AllZDL2.lst");
            var jsonObject = new JsonUti();

            var allZdl = jsonObject.JsonToObject(allZdlFilePath);

            foreach (var model in allZdl.Models)
            {
                var modelId = FunctionCommons.ParseModelIDStr(model.ModelId);
                var modelDeviceId = (modelId & 0xFF0000) >> 16;
                if (modelDeviceId == deviceId)
                {
                    return true;
                }
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Applies the same MinModelId test to bits 16–23, then compares the whole 32-bit ID with
        /// each parsed model ID; no match throws NotSupportedException.
        /// </summary>
        private bool IsDeviceCompatibility(int deviceId)
        {
            if (((deviceId & 0xFF0000) >> 16) < MidiConstants.MinModelId)
            {
                return false;
            }

            var allZdlFilePath = Path.Combine(TextConst.folderServer, "AllZDL2.lst");
            var jsonObject = new JsonUti();

            var allZdl = jsonObject.JsonToObject(allZdlFilePath);

            foreach (var model in allZdl.Models)
            {
                var modelId = FunctionCommons.ParseModelIDStr(model.ModelId);
                if (modelId == deviceId)
                {
                    return true;
                }
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Checks the exact length, the start byte, the universal byte at 1, the manufacturer at 5
        /// and EOX at 14. GetDeviceInfo reads the device ID from byte 6 onward.
        /// </summary>
        private bool IsCorrectIdentityReplyMessage(byte[] identityReplyMsg)
        {
            return identityReplyMsg.Length == MidiConstants.IdentityReplyMsgLength
                   && identityReplyMsg[0] == MidiConstants.SystemExclusiveStatus
                   && identityReplyMsg[1] == MidiConstants.UniversalSystemExclusive
                   && identityReplyMsg[5] == MidiConstants.ManufactureId
                   && identityReplyMsg[14] == MidiConstants.Eox;
        }

        /// <summary>
        /// Accepts a manufacturer reply from the given device with the given function code at byte
        /// 4; any code in the body (byte 5 for Respondence replies) is left to the caller.
        /// </summary>
        private bool IsCorrectReplyInformationMessage(byte[] replyInfoMsg, byte functionCode, byte deviceId)
        {
            return replyInfoMsg[0] == MidiConstants.SystemExclusiveStatus
                   && replyInfoMsg[1] == MidiConstants.ManufactureId
                   && replyInfoMsg[3] == deviceId
                   && replyInfoMsg[4] == functionCode
                   && replyInfoMsg[replyInfoMsg.Length - 1] == MidiConstants.Eox;
        }

        /// <summary>
        /// Recognizes dumps by function code alone, without checking the device ID at byte 3, so
        /// dumps from any device reach ForwardPatchDump.
        /// </summary>
        private bool IsCorrectReplyPatchDumpMessage(byte[] replyInfoMsg)
        {
            return replyInfoMsg[0] == MidiConstants.SystemExclusiveStatus
                   && replyInfoMsg[1] == MidiConstants.ManufactureId
                   && replyInfoMsg[4] == MidiConstants.AdvancedPatchDataDump
                   && replyInfoMsg[replyInfoMsg.Length - 1] == MidiConstants.Eox;
        }

        /// <summary>
        /// File-system replies carry FfsFunctionCode at byte 4 and the file-system sub-code at byte
        /// 5.
        /// </summary>
        private bool IsCorrectReplyFfsMessage(byte[] replyFfsMsg, byte fileSystemFunctionCode, byte deviceId)
        {
            return replyFfsMsg[0] == MidiConstants.SystemExclusiveStatus
                   && replyFfsMsg[1] == MidiConstants.ManufactureId
                   && replyFfsMsg[3] == deviceId
                   && replyFfsMsg[4] == MidiConstants.FfsFunctionCode
                   && replyFfsMsg[5] == fileSystemFunctionCode
                   && replyFfsMsg[replyFfsMsg.Length - 1] == MidiConstants.Eox;
        }

        /// <summary>
        /// Data-send replies also carry the command they answer at byte 6, so a reply to a
        /// different command is rejected.
        /// </summary>
        private bool IsCorrectCommandReplyFfsMessage(byte[] replyFfsMsg, byte command, byte deviceId)
        {
            if (!IsCorrectReplyFfsMessage(replyFfsMsg, MidiConstants.FfsFunctionCodeDataSend, deviceId))
            {
                return false;
            }

            return replyFfsMsg[6] == command;
        }

        private void ForwardPatchDump(byte[] message)
        {
            FunctionCommons.LogDebugMethod($"Patch data dump received at thread {Thread.CurrentThread.ManagedThreadId}");

            DataProc dataProc = new DataProc();

            // Frame layout is 13 header bytes, then the 7-bit body, five 7-bit CRC bytes and EOX.
            // For a 100-byte frame the body is bytes 13 to 93 (81 bytes) and the CRC is bytes 94
            // to 98.
            var patchDataBodyBytes7 = message.SubArrayDeepClone(13, message.Length - 19);
            var patchDataCrc32Bytes7 = message.SubArrayDeepClone(13 + (message.Length - 19), 5);

            if (this.CheckDataIntegrity(patchDataBodyBytes7, patchDataCrc32Bytes7))
            {
                var patchNumber = message.SubArrayDeepClone(5, 6);

                // Only the dump that answers the pending GetPatch (same device ID and the same six
                // offset bytes) releases its waiter; other valid dumps are still raised below.
                if (message[3] == this._deviceId && this._patchNumber.SequenceEqual(patchNumber))
                {
                    //CheckAdvancedPatchDataDumpMsgReceived Checksum OK --> unlocked thread nay here to prevent timout for the next comparing
                    lock (this._patchDumpRepLock)
                    {
                        Monitor.Pulse(this._patchDumpRepLock);
                    }
                }

                if (this.PatchDataDumpReceived != null)
                {
                    // The offsets are decoded from the same bytes 5 to 10 that were compared
                    // above.
                    var groupOffset = dataProc.ConvertBytesToNumber(message.SubArrayDeepClone(5, 2), 2);
                    var bankOffset = dataProc.ConvertBytesToNumber(message.SubArrayDeepClone(7, 2), 2);
                    var patchOffset = dataProc.ConvertBytesToNumber(message.SubArrayDeepClone(9, 2), 2);

                    if (TextConst.IsOtherDevice)
                    {
                        // Converts the device's offsets into TextConst's layout through a flat
                        // index. With the device at 200 per group and 4 per bank, offsets (1, 1,
                        // 1) give 205; with 50 per group and 10 per bank that becomes group 4,
                        // bank 0, patch 5.
                        var total = (groupOffset * this._realPSI.NumberOfPatchesPerGroup) + (bankOffset * this._realPSI.NumberOfPatchesPerBank) + patchOffset;
                        groupOffset = total / TextConst.numberOfPatchesInGroup;
                        bankOffset = (total % TextConst.numberOfPatchesInGroup) / TextConst.numberOfPatchesInBank;
                        patchOffset = (total % TextConst.numberOfPatchesInGroup) % TextConst.numberOfPatchesInBank;
                    }


                    // Blocks this MIDI thread until the dispatcher thread has started, then queues
                    // the event there so subscribers run off the MIDI thread; the offsets and body
                    // are captured in the closure.
                    _dumpDispatcherReady.Wait();
                    _dumpDispatcher.BeginInvoke(new Action(() =>
                    {
                    this.PatchDataDumpReceived(
                        groupOffset,
                        bankOffset,
                        patchOffset,
                        dataProc.Convert78(patchDataBodyBytes7));
                    }), DispatcherPriority.Background, null);
                }
            }
        }

        #endregion

        #region Common

        /// <summary>
        /// Runs the connection sequence under _sequenceLock. It returns false at the first step
        /// that exhausts its retries and sets connected only after all six steps succeed.
        /// connecting stays raised throughout so SendMessage sends while connected is still false;
        /// both it and the lock are reset in finally. Exceptions, including NotSupportedException
        /// for an unlisted device, come out wrapped in Exception.
        /// </summary>
        public bool Connect(
            ref int deviceId,
            ref byte[] version,
            ref byte[] supportZdlInformation,
            ref byte[] supportPatchInformation,
            ref byte[] advancedPatchDataInformation,
            ref byte[] ffsInforead)
        {
            connecting = true;
            bool lockAcquired = false;
            // A lock timeout throws TimeoutException directly, outside the wrapping catch.
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                connecting = false;
                throw new TimeoutException();
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                // [5] GetDeviceInfo
                if (!this.GetDeviceInfo(ref deviceId, ref version))
                {
                    return false;
                }

                // Later steps address the device by bits 16–23 of the 32-bit ID; GetDeviceInfo(ref
                // int, …) shows how the ID is assembled.
                var id = (byte)((deviceId & 0xFF0000) >> 16);

                // [6] Enter PC Async Mode
                if (!this.CheckEnterPCAsyncModeMsgReceived(id))
                {
                    return false;
                }

                // [7] Request Support ZDL Information
                if (!this.CheckSupportZdlInforMsgReceived(ref supportZdlInformation, id))
                {
                    return false;
                }

                // [8] Request Support Patch Information
                if (!this.CheckSupportPatchInforMsgReceived(ref supportPatchInformation, id))
                {
                    return false;
                }

                // [9] Request Advanced Patch Data Information
                if (!this.CheckAdvancedPatchDataInforMsgReceived(ref advancedPatchDataInformation, id))
                {
                    return false;
                }

                // Reads the file-system information block and acknowledges it.
                if (!this.CheckFfsInforeadMsgReceived(id, ref ffsInforead))
                {
                    return false;
                }

                this.connected = true;
                return true;
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
                connecting = false;
            }
        }

        /// <summary>
        /// Like the other public methods, a failed wait for _sequenceLock throws TimeoutException
        /// only while connected and not disposed, and otherwise returns the neutral value. Here the
        /// count is a fixed 94 while connected and 0 otherwise, and no message is sent.
        /// </summary>
        public uint GetNumberOfFiles(byte deviceId)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }

                return 0;
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                if (!this.connected || this.disposed)
                {
                    return 0;
                }

                return 94;
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Does not take _sequenceLock. Clearing connected first makes the public methods that
        /// check it return early. Raising connecting lets SendMessage still send the terminate
        /// request. Returns true when already disconnected, otherwise whether the device
        /// acknowledged the request; the device ID comes from the shared property.
        /// </summary>
        public bool Disconnect()
        {
            FunctionCommons.LogDebugMethodStart();

            try
            {
                if (!this.connected)
                {
                    return true;
                }

                this.connected = false;

                connecting = true;

                byte deviceId = this._property.ComDeviceID;

                // Terminate PC Async Mode
                return this.CheckTerminatePCAsyncModeMsgReceived(deviceId);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString());
            }
            finally
            {
                connecting = false;

                FunctionCommons.LogDebugMethodEnd();
            }
        }
        #endregion

        #region Patch related

        /// <summary>
        /// Requests one patch; the data comes back through PatchDataDumpReceived, not through a
        /// return value. The method returns once a matching dump has released the wait, and throws
        /// an Exception after RetryNumber timed-out attempts.
        /// </summary>
        public void GetPatch(uint groupOff, uint bankOff, uint patchOff)
        {
            if (TextConst.IsOtherDevice)
            {
                // Maps TextConst's layout onto fixed counts of 200 per group and 4 per bank, the
                // opposite direction to ForwardPatchDump's remap. With 50 per group and 10 per
                // bank, (4, 0, 5) gives 205, then group 1, bank (205 - 200) / 4 = 1 and patch 5 %
                // 4 = 1.
                var total = groupOff * TextConst.numberOfPatchesInGroup + bankOff * TextConst.numberOfPatchesInBank + patchOff;
                groupOff = total / 200;
                bankOff = (total - (groupOff * 200)) / 4;
                patchOff = (total - (groupOff * 200)) % 4;
            }

            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return;
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                if (!this.connected || this.disposed)
                {
                    return;
                }

                var deviceId = this._property.ComDeviceID;

                lock (this._patchDumpLock)
                {
                    var dataProc = new DataProc();
                    var advancedPatchDataDumpRequestMsg = SysExMessageByte.AdvancedPatchDataDumpRequest;

                    // Get Advanced Patch Data Dump Request
                    advancedPatchDataDumpRequestMsg[3] = deviceId;
                    var groupOffsetBytes = dataProc.ConvertNumberToBytes(groupOff, 2);
                    var bankOffsetBytes = dataProc.ConvertNumberToBytes(bankOff, 2);
                    var patchOffsetBytes = dataProc.ConvertNumberToBytes(patchOff, 2);

                    advancedPatchDataDumpRequestMsg[5] = groupOffsetBytes[0];
                    advancedPatchDataDumpRequestMsg[6] = groupOffsetBytes[1];
                    advancedPatchDataDumpRequestMsg[7] = bankOffsetBytes[0];
                    advancedPatchDataDumpRequestMsg[8] = bankOffsetBytes[1];
                    advancedPatchDataDumpRequestMsg[9] = patchOffsetBytes[0];
                    advancedPatchDataDumpRequestMsg[10] = patchOffsetBytes[1];

                    // Both fields must be set before the request goes out: ForwardPatchDump
                    // compares each incoming dump with them on the MIDI thread to decide whether
                    // to pulse the waiter.
                    this._deviceId = deviceId;
                    Buffer.BlockCopy(advancedPatchDataDumpRequestMsg, 5, this._patchNumber, 0, 6);
                    // Waits on _patchDumpRepLock rather than _repLock, so only a matching dump
                    // ends the wait.
                    this.CheckAdvancedPatchDataDumpMsgReceived(advancedPatchDataDumpRequestMsg, deviceId);
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString());
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Builds one patch write frame and resends it until the device answers OK or the retries
        /// run out, using the same offset remap as GetPatch. The body is zero-padded to
        /// PtcOnePatchDataSize: a 300-byte body with a 320-byte patch size gets 20 zero bytes, and
        /// both the 7-bit body and the CRC cover the padded 320 bytes.
        /// </summary>
        private bool CheckWritePatch(byte deviceId, uint groupOff, uint bankOff, uint patchOff, byte[] advancedPatchDataDumpBody)
        {
            if (TextConst.IsOtherDevice)
            {
                var total = groupOff * TextConst.numberOfPatchesInGroup + bankOff * TextConst.numberOfPatchesInBank + patchOff;
                groupOff = total / 200;
                bankOff = (total - groupOff * 200) / 4;
                patchOff = (total - groupOff * 200) % 4;
            }

            FunctionCommons.LogDebugMethodStart();

            try
            {
                var patchDataSize = this._property.PtcOnePatchDataSize;

                var advancedPatchDataDumpMsg = SysExMessageByte.AdvancedPatchDataDump;
                advancedPatchDataDumpMsg[3] = deviceId;
                var advancedPatchDataDumpBodyTmp = new byte[patchDataSize];

                // Copy patch dump body by using actual patch size
                for (var i = 0; i < advancedPatchDataDumpBody.Length; i++)
                {
                    advancedPatchDataDumpBodyTmp[i] = advancedPatchDataDumpBody[i];
                }

                var dataProc = new DataProc();

                // Convert patch body to 7-bit
                var advancedPatchDataDumpBodyAdapted = dataProc.Convert87(advancedPatchDataDumpBodyTmp);

                var groupOffsetBytes = dataProc.ConvertNumberToBytes(groupOff, 2);
                var bankOffsetBytes = dataProc.ConvertNumberToBytes(bankOff, 2);
                var patchOffsetBytes = dataProc.ConvertNumberToBytes(patchOff, 2);

                // Convert Data Size
                var dataSizeBytes = dataProc.ConvertNumberToBytes(patchDataSize, 2);

                // Group Offset
                advancedPatchDataDumpMsg[5] = groupOffsetBytes[0];
                advancedPatchDataDumpMsg[6] = groupOffsetBytes[1];

                // Bank Offset
                advancedPatchDataDumpMsg[7] = bankOffsetBytes[0];
                advancedPatchDataDumpMsg[8] = bankOffsetBytes[1];

                // Patch Offset
                advancedPatchDataDumpMsg[9] = patchOffsetBytes[0];
                advancedPatchDataDumpMsg[10] = patchOffsetBytes[1];

                // Data Size
                advancedPatchDataDumpMsg[11] = dataSizeBytes[0];
                advancedPatchDataDumpMsg[12] = dataSizeBytes[1];


                // Data Integrity
                // The CRC is taken as the four bytes BitConverter gives for this machine, then
                // packed into 7-bit bytes.
                var crc32Encoded = dataProc.CalcCrc32(advancedPatchDataDumpBodyTmp, (uint)advancedPatchDataDumpBodyTmp.Length);
                var crc32Bytes = BitConverter.GetBytes(crc32Encoded);
                var crc32Bytes8 = dataProc.Convert87Type2(crc32Bytes, crc32Bytes.Length);

                byte[] eox = { MidiConstants.Eox };

                // The frame is assembled as the header template, the 7-bit body, the packed CRC
                // and EOX, in that order.
                advancedPatchDataDumpMsg = FunctionCommons.AddBytes(new List<byte[]>()
                {
                    advancedPatchDataDumpMsg,
                    advancedPatchDataDumpBodyAdapted,
                    crc32Bytes8,
                    eox
                });

                // Only a Respondence reply from this device with code ZFFS_ERR_OK counts as
                // success.
                return this.CheckRespondenceMsgReceived(advancedPatchDataDumpMsg, deviceId);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString());
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();
            }
        }

        /// <summary>
        /// Writes one patch under _sequenceLock, waiting TimeoutExtreme rather than TimeoutFunction
        /// for the lock; the device ID comes from the shared property.
        /// </summary>
        public bool WritePatch(
            uint groupOff,
            uint bankOff,
            uint patchOff,
            byte[] advancedPatchDataDumpBody)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutExtreme, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return false;
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                if (!this.connected || this.disposed)
                {
                    return false;
                }

                var deviceId = this._property.ComDeviceID;

                return this.CheckWritePatch(deviceId, groupOff, bankOff, patchOff, advancedPatchDataDumpBody);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString());
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Writes a batch of patches between an all-patch-dump start message and a packet-processed
        /// end message, and each of these must be acknowledged OK. It stops at the first patch that
        /// fails and returns false without sending the end message; an empty list sends only the
        /// two framing messages.
        /// </summary>
        public bool WriteAllPatch(
            List<PatchContent> patchContents,
            int numberGroup,
            int numberBank,
            int numberPatch)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return false;
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                if (!this.connected || this.disposed)
                {
                    return false;
                }

                byte deviceId = 0;
                // Re-queries the device ID with an identity request instead of reading the shared
                // property.
                if (!this.GetDeviceInfo(ref deviceId))
                {
                    return false;
                }

                // Request All Patch Data Dump
                var allPatchDataDumpMsg = SysExMessageByte.AllPatchDataDump;
                allPatchDataDumpMsg[3] = deviceId;
                if (!this.CheckRespondenceMsgReceived(allPatchDataDumpMsg, deviceId))
                {
                    return false;
                }

                foreach (var item in patchContents)
                {
                    if (!this.CheckWritePatch(deviceId, item.GroupOffset, item.BankOffset, item.PatchOffset, item.PatchBytes))
                    {
                        return false;
                    }
                }

                var packetProcessedMsg = SysExMessageByte.PacketProcessed;
                packetProcessedMsg[3] = deviceId;

                return this.CheckRespondenceMsgReceived(packetProcessedMsg, deviceId);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString());
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Makes a single attempt with no retry and returns the result code of the device's
        /// Respondence reply. When the send times out or the stored reply is some other message, it
        /// throws TimeoutException while connected and not disposed, and otherwise returns
        /// Code.Timeout.
        /// </summary>
        public Respondence.Code DisableAudioProcess(byte deviceId)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return Respondence.Code.Timeout;
            }

            try
            {
                var msg = new DisableAudioProcess(deviceId).ToArray();
                if (this.SendMessage(msg) && Respondence.IsRespondence(this._replyReturn.ToArray()))
                {
                    return new Respondence(this._replyReturn.ToArray()).ResultCode;
                }

                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }

                return Respondence.Code.Timeout;
            }
            finally
            {
                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Same single-attempt pattern as DisableAudioProcess, with the EnableAudioProcess message.
        /// </summary>
        public Respondence.Code EnableAudioProcess(byte deviceId)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return Respondence.Code.Timeout;
            }

            try
            {
                var msg = new EnableAudioProcess(deviceId).ToArray();
                if (this.SendMessage(msg) && Respondence.IsRespondence(this._replyReturn.ToArray()))
                {
                    return new Respondence(this._replyReturn.ToArray()).ResultCode;
                }

                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }

                return Respondence.Code.Timeout;
            }
            finally
            {
                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Same single-attempt pattern as DisableAudioProcess, with the AllPatchDataDump message.
        /// </summary>
        public Respondence.Code AllPatchDataDump(byte deviceId)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return Respondence.Code.Timeout;
            }

            try
            {
                var msg = new AllPatchDataDump(deviceId).ToArray();
                if (this.SendMessage(msg) && Respondence.IsRespondence(this._replyReturn.ToArray()))
                {
                    return new Respondence(this._replyReturn.ToArray()).ResultCode;
                }

                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }

                return Respondence.Code.Timeout;
            }
            finally
            {
                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Same single-attempt pattern as DisableAudioProcess, with the PacketProcessed message.
        /// </summary>
        public Respondence.Code PacketProcessed(byte deviceId)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return Respondence.Code.Timeout;
            }

            try
            {
                var msg = new PacketProcessed(deviceId).ToArray();
                if (this.SendMessage(msg) && Respondence.IsRespondence(this._replyReturn.ToArray()))
                {
                    return new Respondence(this._replyReturn.ToArray()).ResultCode;
                }

                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }

                return Respondence.Code.Timeout;
            }
            finally
            {
                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }
        #endregion

        #region EDIT BUFFER

        /// <summary>
        /// Sends patch data to the edit buffer after refreshing the device ID with an identity
        /// request. The data is fitted to PtcOnePatchDataSize: with a size of 320, a 300-byte input
        /// gains 20 zero bytes and a 400-byte input is cut to its first 320 bytes.
        /// </summary>
        public bool SelectPatch(byte[] editBufferDataBody8)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }

                return false;
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                if (!this.connected || this.disposed)
                {
                    return false;
                }

                byte deviceId = 0;
                if (!this.GetDeviceInfo(ref deviceId))
                {
                    return false;
                }

                // Size of the on of patch data size bytes
                var editBufferSize = (int)this._property.PtcOnePatchDataSize;
                var editBufferDataTmp = new byte[editBufferSize];

                // if the patch data is shorter than the edit buffer, copy only the available bytes
                if (editBufferSize > editBufferDataBody8.Length)
                {
                    editBufferSize = editBufferDataBody8.Length;
                }

                // balnk cataction of editBufferDataBody8, copy another size bytes
                Buffer.BlockCopy(editBufferDataBody8, 0, editBufferDataTmp, 0, editBufferSize);
                editBufferDataBody8 = editBufferDataTmp;

                var dataProc = new DataProc();

                // Edit Buffer Dump
                var editBufferDumpMsg = SysExMessageByte.EditBufferDump;
                editBufferDumpMsg[3] = deviceId;
                // The 7-bit body follows the template header with no offset, size field or CRC,
                // unlike the frame CheckWritePatch builds.
                var editBufferDump7 = dataProc.Convert87(editBufferDataBody8);

                byte[] eox = { MidiConstants.Eox };

                editBufferDumpMsg = FunctionCommons.AddBytes(new List<byte[]>()
                {
                    editBufferDumpMsg,
                    editBufferDump7,
                    eox
                });

                return this.CheckRespondenceMsgReceived(editBufferDumpMsg, deviceId);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString());
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        #endregion

        #region Storage Management

        /// <summary>
        /// Reads total and remaining storage from an FDiskfree reply, then sends FfsAck, whose
        /// file-system code must be OK before the sizes are stored into the ref parameters.
        /// </summary>
        public bool CheckMemoryUsage(byte deviceId, ref int totalSize, ref int remainingSize)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return false;
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                byte[] fDiskFreeInfo = { };
                if (!this.CheckFDiskFreeMsgReceived(deviceId, ref fDiskFreeInfo))
                {
                    return false;
                }

                var fFsAck = SysExMessageByte.FfsAck;
                fFsAck[3] = deviceId;
                if (this.CheckFfsRespondenceMsgReceived(fFsAck, deviceId) != MidiConstants.ZFFS_ERR_OK)
                {
                    return false;
                }

                var dataProc = new DataProc();

                // Total Size
                var totalSizeBody5 = fDiskFreeInfo.SubArrayDeepClone(11, 5);
                var totalSizeBody8 = dataProc.Convert78Type2(totalSizeBody5, totalSizeBody5.Length);

                totalSize = BitConverter.ToInt32(totalSizeBody8, 0);

                // Remaining Size
                var remainingSizeBody5 = fDiskFreeInfo.SubArrayDeepClone(16, 5);
                var remainingSizeBody8 = dataProc.Convert78Type2(remainingSizeBody5, remainingSizeBody5.Length);

                remainingSize = BitConverter.ToInt32(remainingSizeBody8, 0);

                return true;
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString());
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Reads a whole file, given the 13-byte name and the size from a find-first reply. Returns
        /// null when not connected, when disposed, or when reading or closing fails. needLock false
        /// is for callers that already hold _sequenceLock.
        /// </summary>
        public byte[] ReadStorageDataList(byte deviceId, byte[] fileNameBytes, int fileSizeInt, bool needLock = true)
        {
            bool lockAcquired = false;
            if (needLock)
            {
                Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
                if (!lockAcquired)
                {
                    if (this.connected && !this.disposed)
                    {
                        throw new TimeoutException();
                    }
                    return null;
                }
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                if (!this.connected || this.disposed)
                {
                    return null;
                }

                byte[] dataReturnTotal = { };

                return this.CheckGetStorageDataList(deviceId, fileNameBytes, fileSizeInt, ref dataReturnTotal) ? dataReturnTotal : null;
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString());
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        public byte[] ReadStorageDataListFromDevice(byte deviceId, string filePath, ref int retFfsFindFirst, bool isFileList = true) {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return null;
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                if (!this.connected || this.disposed)
                {
                    return null;
                }

                byte[] fileBytesData = { };
                var fileNameBytes = new byte[] { };
                int fileSizeInt = -1;

                // res is true only when the file was found and the search was closed with an OK
                // code.
                var res = this.CheckMessageSendFfindfirst(deviceId, filePath, ref retFfsFindFirst, ref fileNameBytes, ref fileSizeInt);
                // The not-found exception is caught below and rethrown as a plain Exception
                // carrying its text.
                if (retFfsFindFirst == MidiConstants.ZFFS_ERR_FILE_NOTFIND)
                {
                    throw new FileNotFoundException();
                }

                if (res)
                {
                    // needLock false because this method already holds _sequenceLock.
                    fileBytesData = this.ReadStorageDataList(deviceId, fileNameBytes, fileSizeInt, false);
                }

                if (isFileList)
                {
                    // The size found is stored in the shared property, so WriteFileList can later
                    // pad a file list back to this length.
                    this._property.FileListSize = fileSizeInt;
                }

                return res ? fileBytesData : null;
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString());
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Writes a file by name. For a file list, the data is zero-padded in the caller's own list
        /// up to FileListSize, and the device is then told to reload its file list. ReloadFileList
        /// takes _sequenceLock again, which Monitor allows for the thread that already holds it.
        /// </summary>
        public bool WriteFileList(byte deviceId, string filePath, List<byte> dataBytes, bool isFileList = true,bool needLock = true)
        {
            bool lockAcquired = false;
            if (needLock)
            {
                Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
                if (!lockAcquired)
                {
                    if (this.connected && !this.disposed)
                    {
                        throw new TimeoutException();
                    }
                    return false;
                }
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                if (isFileList)
                {
                    // With FileListSize 4096 and 4000 bytes of data, 96 zero bytes are appended.
                    var arrayLess = new byte[_property.FileListSize - dataBytes.Count];
                    dataBytes.AddRange(arrayLess);
                }

                if (!this.CheckWriteFileList(deviceId, dataBytes, filePath))
                {
                    return false;
                }

                if (isFileList)
                {
                    return this.ReloadFileList(deviceId);
                }
                else
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString(), ex);
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Writes a ZDL file as given, with no padding and no reload; WriteFileList is told not to
        /// take the lock already held here.
        /// </summary>
        public bool WriteZDL(byte deviceId, string filePath, List<byte> dataBytes)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);

            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return false;
            }

            FunctionCommons.LogDebugMethodStart();

            try
            {
                return this.WriteFileList(deviceId,filePath, dataBytes, false, false);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.ToString());
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Sends the file-list flush request until the device answers with an ACK.
        /// </summary>
        public bool ReloadFileList(byte deviceId)
        {
            bool lockAcquired = false;
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return false;
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                if (!this.connected || this.disposed)
                {
                    return false;
                }

                return this.CheckFfsAckReloadFileList(deviceId);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Deletes a file by name and returns the device's file-system code. It returns 1 when no
        /// valid reply arrives within RetryNumber attempts, and -1 when the lock cannot be taken
        /// while disconnected or disposed. CheckWriteFileList calls it with needLock false from
        /// inside its own locked sequence.
        /// </summary>
        public int DeleteZdl(byte deviceId, string fileName, bool needLock = true)
        {
            bool lockAcquired = false;
            if (needLock)
            {
            Monitor.TryEnter(this._sequenceLock, MidiConstants.TimeoutFunction, ref lockAcquired);
            if (!lockAcquired)
            {
                if (this.connected && !this.disposed)
                {
                    throw new TimeoutException();
                }
                return -1;
            }
            }
            FunctionCommons.LogDebugMethodStart();

            try
            {
                // Delete ZDL file
                var fileNameBytes = new byte[13];
                var fileNameSrc = TextConst.TextEncoding.GetBytes(fileName);
                for (var i = 0; i < fileNameSrc.Length; i++)
                {
                    fileNameBytes[i] = fileNameSrc[i];
                }


                var fUnlink = SysExMessageByte.FUnlink;
                fUnlink[3] = deviceId;
                var eox = new byte[] { MidiConstants.Eox };

                var fUnlinkMsg = FunctionCommons.AddBytes(new List<byte[]>()
                {
                    fUnlink,
                    fileNameBytes,
                    eox
                });

                return this.CheckFfsRespondenceMsgReceived(fUnlinkMsg, deviceId);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogException(ex);
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();

                if (lockAcquired)
                {
                    Monitor.Exit(this._sequenceLock);
                }
            }
        }

        /// <summary>
        /// Decodes the 7-bit body and computes CRC32 over the 8-bit result. It then compares that
        /// with the five CRC bytes decoded to four and read in this machine's byte order, the same
        /// order CheckWritePatch encodes with.
        /// </summary>
        private bool CheckDataIntegrity(byte[] dataBodyBytes7, byte[] crc32Bytes7)
        {
            var dataProc = new DataProc();
            var dataBody8 = dataProc.Convert78(dataBodyBytes7);
            var crc32Encoded = dataProc.CalcCrc32(dataBody8, (uint)dataBody8.Length);

            var crc32Bytes8 = dataProc.Convert78Type2(crc32Bytes7, crc32Bytes7.Length);
            var crc32Decoded = BitConverter.ToUInt32(crc32Bytes8, 0);

            return crc32Encoded == crc32Decoded;
        }

        /// <summary>
        /// Used for every request except patch dump requests; it records the outcome in
        /// _isMessageReturn for the retry loops to read.
        /// </summary>
        private bool SendMessage(byte[] byteSend)
        {
            this._isMessageReturn = false;

            this._isMessageReturn = this.SendMessage(byteSend, this._repLock);

            return this._isMessageReturn;
        }

        /// <summary>
        /// Waits on _patchDumpRepLock, which in this class only ForwardPatchDump pulses, and only
        /// for the dump matching the pending request.
        /// </summary>
        private bool SendPatchDataDumpRequest(byte[] byteSend)
        {
            return this.SendMessage(byteSend, this._patchDumpRepLock);
        }

        /// <summary>
        /// Sends one frame and waits for a pulse. The frame goes out while lockObject is held, and
        /// the receive path needs the same lock to pulse, so even an instant reply cannot pulse
        /// before Monitor.Wait releases it. Returns true when pulsed within TimeoutSendMessage.
        /// Returns false on a timeout, when neither connecting nor connected is set, or after
        /// disposal.
        /// </summary>
        private bool SendMessage(byte[] byteSend, object lockObject)
        {
            bool messageReturned = false;

            try
            {
                var stopWatch = new Stopwatch();
                FunctionCommons.LogDebugMethod("Sending message " + BitConverter.ToString(byteSend), 3);
                this._sysExMessage = new SysExMessage(byteSend);

                if (Monitor.TryEnter(lockObject, MidiConstants.TimeoutFunction))
                {
                    var stopWatch1 = new Stopwatch();
                    stopWatch1.Start();

                    try
                    {
                        // Device is closed by user
                        if ((!this.connecting && !this.connected) || this.disposed)
                        {
                            return false;
                        }

                        stopWatch.Start();

                        this.outDevice.Send(this._sysExMessage);

                        // Monitor.Wait releases lockObject while it waits, which lets the receive
                        // path take the lock and pulse.
                        messageReturned = Monitor.Wait(lockObject, MidiConstants.TimeoutSendMessage);

                        if (!messageReturned)
                        {
                            stopWatch.Stop();

                            FunctionCommons.LogDebugMethod($"Message timeout after {stopWatch.ElapsedMilliseconds}, at thread {Thread.CurrentThread.ManagedThreadId}: {BitConverter.ToString(byteSend)}", 3);
                        }
                    }
                    finally
                    {
                        stopWatch1.Stop();
                        FunctionCommons.LogDebugMethod("Sent & received message in: " + stopWatch1.ElapsedMilliseconds + " ms");
                        Monitor.Exit(lockObject);
                    }
                }
                else
                {
                    // The lock was not obtained within TimeoutFunction: return false when
                    // disconnected or disposed, otherwise throw TimeoutException, which the catch
                    // logs and rethrows like any send failure.
                    if (!this.connected || this.disposed)
                    {
                        return false;
                    }

                    throw new TimeoutException();
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog("Send Message: " + ex, LogLevels.Warning, 2);
                FunctionCommons.LogException(ex);
                throw;
            }

            return messageReturned;
        }

        /*
         * Process
         * -> identity request (common proc)
         * <- ack (common end)
         */
        private bool GetDeviceInfo(ref byte deviceId, ref byte[] version)
        {
            // A timeout, a null reply or a malformed identity reply each costs one retry; an
            // unlisted device ends the loop at once with false or NotSupportedException. The
            // request carries no device ID. The device ID is reply byte 6 and the version is bytes
            // 10 to 13.
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }
                // [5] Identity Request
                var identityRequest = SysExMessageByte.IdentityRequest;

                this.SendMessage(identityRequest);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }
                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }
                var identityReplyMsg = this._replyReturn.ToArray();
                if (!this.IsCorrectIdentityReplyMessage(identityReplyMsg))
                {
                    retryNum++;
                    continue;
                }
                if (!this.IsDeviceCompatibility(identityReplyMsg[6]))
                {
                    return false;
                }
                // Device ID
                deviceId = identityReplyMsg[6];

                // Version
                version = identityReplyMsg.SubArrayDeepClone(10, 4);
                done = true;
            }
            return true;
        }

        /*
        * Process
        * -> identity request (common proc)
        * <- ack (common end)
        */
        private bool GetDeviceInfo(ref int deviceId, ref byte[] version)
        {
            // Same loop as the byte overload, but it assembles a 32-bit ID from reply bytes 6 to
            // 9, taking them in the order 2, 3, 0, 1 from low to high.
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }
                // [5] Identity Request
                var identityRequest = SysExMessageByte.IdentityRequest;

                this.SendMessage(identityRequest);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }
                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }
                var identityReplyMsg = this._replyReturn.ToArray();
                if (!this.IsCorrectIdentityReplyMessage(identityReplyMsg))
                {
                    retryNum++;
                    continue;
                }
                var pcid = new byte[4];
                Buffer.BlockCopy(identityReplyMsg, 6, pcid, 0, 4);
                // Bytes 0x12, 0x00, 0x34, 0x01 give 0x34 + 0x0100 + 0x120000 + 0 = 0x120134, so
                // bits 16–23 hold reply byte 6, the same ID the byte overload returns.
                deviceId = pcid[2] + (pcid[3] << 8) + (pcid[0] << 16) + (pcid[1] << 24);

                if (!this.IsDeviceCompatibility(deviceId))
                {
                    return false;
                }

                // Version
                version = identityReplyMsg.SubArrayDeepClone(10, 4);
                done = true;
            }
            return true;
        }

        private bool GetDeviceInfo(ref byte deviceId)
        {
            // The version is discarded; only the device ID is needed.
            var dummy = new byte[] { };
            return this.GetDeviceInfo(ref deviceId, ref dummy);
        }

        private bool CheckEnterPCAsyncModeMsgReceived(byte deviceId)
        {
            // Retries until the device answers with a Respondence whose code at byte 5 is
            // ZFFS_ERR_OK; a non-OK code also costs one retry.
            int retryNum = 0;

            bool done = false;


            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }
                // [6] Enter PC Async Mode
                var enterPCAsyncMode = SysExMessageByte.EnterPCAsyncMode;
                enterPCAsyncMode[3] = deviceId;

                this.SendMessage(enterPCAsyncMode);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }
                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }
                var replyInfoMsg = this._replyReturn.ToArray();
                if (!this.IsCorrectReplyInformationMessage(replyInfoMsg, MidiConstants.Respondence, deviceId))
                {
                    retryNum++;
                    continue;
                }
                var responseCode = replyInfoMsg[5];
                if (responseCode != MidiConstants.ZFFS_ERR_OK)
                {
                    retryNum++;
                    continue;
                }
                done = true;
            }
            return true;
        }

        private bool CheckTerminatePCAsyncModeMsgReceived(byte deviceId)
        {
            // Same loop as entering async mode, using the terminate template.
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }
                // [13] Terminate PC Async Mode
                var terminatePCAsyncMode = SysExMessageByte.TerminatePCAsyncMode;
                terminatePCAsyncMode[3] = deviceId;

                this.SendMessage(terminatePCAsyncMode);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }
                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }
                var replyInfoMsg = this._replyReturn.ToArray();
                if (!this.IsCorrectReplyInformationMessage(replyInfoMsg, MidiConstants.Respondence, deviceId))
                {
                    retryNum++;
                    continue;
                }
                var responseCode = replyInfoMsg[5];
                if (responseCode != MidiConstants.ZFFS_ERR_OK)
                {
                    retryNum++;
                    continue;
                }
                done = true;
            }
            return true;
        }

        private bool CheckSupportZdlInforMsgReceived(ref byte[] supportZdlInformation, byte deviceId)
        {
            // Hands back the whole validated reply frame and leaves decoding to the caller.
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }
                // [7] Support ZDL Information Request
                var supportZdlInformationRequest = SysExMessageByte.SupportZDLInformationRequest;
                supportZdlInformationRequest[3] = deviceId;

                this.SendMessage(supportZdlInformationRequest);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }
                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }
                var replyInfoMsg = this._replyReturn.ToArray();
                if (!this.IsCorrectReplyInformationMessage(replyInfoMsg, MidiConstants.SupportZdlInformation, deviceId))
                {
                    retryNum++;
                    continue;
                }
                supportZdlInformation = replyInfoMsg;
                done = true;
            }
            return true;
        }

        private bool CheckSupportPatchInforMsgReceived(ref byte[] supportPatchInformation, byte deviceId)
        {
            // Hands back the whole validated reply frame and leaves decoding to the caller.
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }
                // [8] Support Patch Information Request
                var supportPatchInformationRequest = SysExMessageByte.SupportPatchInformationRequest;
                supportPatchInformationRequest[3] = deviceId;

                this.SendMessage(supportPatchInformationRequest);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }
                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }
                var replyInfoMsg = this._replyReturn.ToArray();
                if (!this.IsCorrectReplyInformationMessage(replyInfoMsg, MidiConstants.SupportPatchInformation, deviceId))
                {
                    retryNum++;
                    continue;
                }
                supportPatchInformation = replyInfoMsg;
                done = true;
            }
            return true;
        }

        private bool CheckAdvancedPatchDataInforMsgReceived(ref byte[] advancedPatchDataInformation, byte deviceId)
        {
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }
                // [9] Advanced Patch Data Information Request
                var advancedPatchDataInformationRequest = SysExMessageByte.AdvancedPatchDataInformationRequest;
                advancedPatchDataInformationRequest[3] = deviceId;

                this.SendMessage(advancedPatchDataInformationRequest);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }
                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }
                var replyInfoMsg = this._replyReturn.ToArray();
                if (!this.IsCorrectReplyInformationMessage(replyInfoMsg, MidiConstants.AdvancedPatchDataInformation, deviceId))
                {
                    retryNum++;
                    continue;
                }

                // The fields are 2-byte values at bytes 5, 9 and 11, stored in _realPSI before any
                // rewrite.
                var dataProc = new DataProc();

                // Total Number of Patches
                var totalNumberOfPatchesBytes = new byte[2];
                Buffer.BlockCopy(replyInfoMsg, 5, totalNumberOfPatchesBytes, 0, 2);
                this._realPSI.TotalNumberOfPatches = dataProc.ConvertBytesToNumber(totalNumberOfPatchesBytes, 2);

                // Number of Patches per Group
                Buffer.BlockCopy(replyInfoMsg, 9, totalNumberOfPatchesBytes, 0, 2);
                this._realPSI.NumberOfPatchesPerGroup = dataProc.ConvertBytesToNumber(totalNumberOfPatchesBytes, 2);

                // Number of Patches per Bank
                Buffer.BlockCopy(replyInfoMsg, 11, totalNumberOfPatchesBytes, 0, 2);
                this._realPSI.NumberOfPatchesPerBank = dataProc.ConvertBytesToNumber(totalNumberOfPatchesBytes, 2);

                if (TextConst.IsOtherDevice)
                {
                    // Total Number of Patches
                    replyInfoMsg[5] = (byte)(TextConst.totalNumberOfPatches & 0x7F);
                    replyInfoMsg[6] = (byte)((TextConst.totalNumberOfPatches >> 7) & 0x7F);

                    // Patch Data Size
                    replyInfoMsg[7] = (byte)(TextConst.onePatchDataSize & 0x7F);
                    replyInfoMsg[8] = (byte)((TextConst.onePatchDataSize >> 7) & 0x7F);

                    // Number of Patches per Group
                    replyInfoMsg[9] = (byte)(TextConst.numberOfPatchesInGroup & 0x7F);
                    replyInfoMsg[10] = (byte)((TextConst.numberOfPatchesInGroup >> 7) & 0x7F);

                    // Number of Patches per Bank
                    replyInfoMsg[11] = (byte)(TextConst.numberOfPatchesInBank & 0x7F);
                    replyInfoMsg[12] = (byte)((TextConst.numberOfPatchesInBank >> 7) & 0x7F);

                    // Group Attribute
                    replyInfoMsg[13] = 0x00;
                    replyInfoMsg[14] = 0x00;
                    replyInfoMsg[15] = 0x01;
                    replyInfoMsg[16] = 0x01;
                    replyInfoMsg[17] = 0x01;
                    replyInfoMsg[18] = 0x01;
                    replyInfoMsg[19] = 0x00;
                    replyInfoMsg[20] = 0x01;
                    replyInfoMsg[21] = 0x01;
                    replyInfoMsg[22] = 0x01;
                    replyInfoMsg[23] = 0x01;
                    replyInfoMsg[24] = 0x00;
                    replyInfoMsg[25] = 0x01;
                    replyInfoMsg[26] = 0x01;
                    replyInfoMsg[27] = 0x01;
                    replyInfoMsg[28] = 0x01;
                }

                advancedPatchDataInformation = replyInfoMsg;
                done = true;
            }
            return true;
        }

        private bool CheckFfsInforeadMsgReceived(byte deviceId, ref byte[] ffsInforeadMsg)
        {
            // Succeeds only after a data-send reply for FfsInforeadCommand and an OK code for the
            // FfsAck that follows it; a failed ack resends the whole request. ffsInforeadMsg is
            // assigned before validation, so on false it may hold the last rejected reply.
            int retryNum = 0;

            bool done = false;


            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }
                // ffsinforead
                var ffsInforead = SysExMessageByte.FfsInforead;
                ffsInforead[3] = deviceId;

                this.SendMessage(ffsInforead);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }
                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }
                ffsInforeadMsg = this._replyReturn.ToArray();

                if (!this.IsCorrectCommandReplyFfsMessage(ffsInforeadMsg, MidiConstants.FfsInforeadCommand, deviceId))
                {
                    retryNum++;
                    continue;
                }

                // ack
                var ffsAck = SysExMessageByte.FfsAck;
                ffsAck[3] = deviceId;
                var ffsAckCode = this.CheckFfsRespondenceMsgReceived(ffsAck, deviceId);
                if (ffsAckCode != MidiConstants.ZFFS_ERR_OK)
                {
                    retryNum++;
                    continue;
                }

                done = true;
            }
            return true;
        }

        private void CheckAdvancedPatchDataDumpMsgReceived(byte[] advancedPatchDataDumpRequest, byte deviceId)
        {
            // Unlike the other loops, this throws after RetryNumber attempts instead of returning
            // false. It checks nothing about the dump itself, because ForwardPatchDump pulses only
            // after the CRC and match checks pass.
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    throw new Exception("Error getting patch data: no response");
                }

                if (!this.SendPatchDataDumpRequest(advancedPatchDataDumpRequest))
                {
                    retryNum++;
                    continue;
                }

                done = true;
            }

        }

        private bool CheckRespondenceMsgReceived(byte[] messageSend, byte deviceId)
        {
            // Resends the same frame until a Respondence with code ZFFS_ERR_OK arrives; a timeout,
            // a wrong reply or a non-OK code each costs one retry.
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }

                this.SendMessage(messageSend);

                if (!this._isMessageReturn)
                {
                    FunctionCommons.LogDebugMethod("Message timeout");
                    retryNum++;
                    continue;
                }

                var replyInfoMsg = this._replyReturn.ToArray();
                if (!this.IsCorrectReplyInformationMessage(replyInfoMsg, MidiConstants.Respondence, deviceId))
                {
                    FunctionCommons.LogDebugMethod("Wrong reply");
                    retryNum++;
                    continue;
                }

                var responseCode = replyInfoMsg[5];
                if (responseCode != MidiConstants.ZFFS_ERR_OK)
                {
                    FunctionCommons.LogDebugMethod("Not OK");
                    retryNum++;
                    continue;
                }

                done = true;
            }
            return true;
        }

        private bool CheckFDiskFreeMsgReceived(byte deviceId, ref byte[] fDiskFreeMsg)
        {
            // Accepts only a data-send reply for FDiskfreeCommand; fDiskFreeMsg may hold a
            // rejected reply when false is returned.
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }

                var fDiskfree = SysExMessageByte.FDiskfree;
                fDiskfree[3] = deviceId;

                this.SendMessage(fDiskfree);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }

                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }

                fDiskFreeMsg = this._replyReturn.ToArray();
                if (!this.IsCorrectCommandReplyFfsMessage(fDiskFreeMsg, MidiConstants.FDiskfreeCommand, deviceId))
                {
                    retryNum++;
                    continue;
                }

                done = true;
            }
            return true;
        }

        private int CheckFfsRespondenceMsgReceived(byte[] messageSend, byte deviceId)
        {
            // Returns the file-system code decoded from reply bytes 6 to 10 (five 7-bit bytes into
            // an Int32), or 1 if no valid FFS respondence arrives within RetryNumber attempts. The
            // code itself never causes a retry; callers compare it.
            int retryNum = 0;

            bool done = false;

            int retVal = 1;
            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return retVal;
                }

                this.SendMessage(messageSend);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }

                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }

                var replyFfsMsg = this._replyReturn.ToArray();
                if (!this.IsCorrectReplyFfsMessage(replyFfsMsg, MidiConstants.FfsRespondenceFileSystemFunctionCode, deviceId))
                {
                    retryNum++;
                    continue;
                }

                var fsCode5 = replyFfsMsg.SubArrayDeepClone(6, 5);
                var dataProc = new DataProc();
                var fsCode8 = dataProc.Convert78Type2(fsCode5, fsCode5.Length);
                retVal = BitConverter.ToInt32(fsCode8, 0);
                done = true;
            }
            return retVal;
        }

        private bool CheckFfsAckReloadFileList(byte deviceId)
        {
            // Sends FfsFileListFlush until an FFS reply with sub-code FfsAckRespondence and ACK at
            // byte 6 arrives.
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }

                byte[] ffsFileListFlushSendMsg = SysExMessageByte.FfsFileListFlush;
                ffsFileListFlushSendMsg[3] = deviceId;

                this.SendMessage(ffsFileListFlushSendMsg);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }

                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }

                var replyFfsMsg = this._replyReturn.ToArray();

                if (!this.IsCorrectReplyFfsMessage(replyFfsMsg, MidiConstants.FfsAckRespondence, deviceId))
                {
                    retryNum++;
                    continue;
                }

                if (replyFfsMsg[6] != MidiConstants.ACK)
                {
                    retryNum++;
                    continue;
                }
                done = true;
            }
            return true;
        }

        private bool CheckMessageSendFfindfirst(byte deviceId, string filePath, ref int retFfsFindFirst, ref byte[] fileNameBytes, ref int fileSizeInt)
        {
            // Looks up a file by name: it sends find-first and acknowledges the reply. It takes
            // the 13-byte name from reply bytes 15 to 27 and the size from the five 7-bit bytes at
            // 30 to 34, then closes the search. retFfsFindFirst is set only for
            // ZFFS_ERR_FILE_NOTFIND and otherwise keeps the caller's value. Returns true only when
            // the close also reports OK.
            var fFindFirst = SysExMessageByte.FFindfirst;

            var fileNameWithPath = new byte[13];

            // The name is zero-padded into a 13-byte field; an encoded name longer than that makes
            // the copy loop throw.
            var fileNameSrc = TextConst.TextEncoding.GetBytes(filePath);

            var fileNameLength = fileNameSrc.Length;
            for (var i = 0; i < fileNameLength; i++)
            {
                fileNameWithPath[i] = fileNameSrc[i];
            }

            fFindFirst[3] = deviceId;
            var eox = new byte[] { MidiConstants.Eox };

            var fFindFirstMsg = FunctionCommons.AddBytes(new List<byte[]>()
            {
                fFindFirst,
                fileNameWithPath,
                eox
            });

            var fFindFirstMsgReply = new byte[] { };

            // [3]
            // Close ZDL message number
            var fFindClose = SysExMessageByte.FFindclose;
            fFindClose[3] = deviceId;


            // Each failing path still sends the close request before returning false.
            if (!this.CheckFFindFirstMsgReceived(fFindFirstMsg, deviceId, ref fFindFirstMsgReply))
            {
                // close
                this.CheckFfsRespondenceMsgReceived(fFindClose, deviceId);
                return false;
            }

            // [4]
            // ACK
            var ffsAck = SysExMessageByte.FfsAck;
            ffsAck[3] = deviceId;
            var ffsAckCode = this.CheckFfsRespondenceMsgReceived(ffsAck, deviceId);
            if (ffsAckCode == MidiConstants.ZFFS_ERR_FILE_NOTFIND)
            {
                retFfsFindFirst = ffsAckCode;
                // close
                this.CheckFfsRespondenceMsgReceived(fFindClose, deviceId);
                return false;
            }
            if (ffsAckCode != MidiConstants.ZFFS_ERR_OK)
            {
                this.SendMessage(fFindClose);
                // close
                this.CheckFfsRespondenceMsgReceived(fFindClose, deviceId);
                return false;
            }

            var dataProc = new DataProc();

            fileNameBytes = fFindFirstMsgReply.SubArrayDeepClone(15, 13);

            var fileLength5 = fFindFirstMsgReply.SubArrayDeepClone(30, 5);
            var fileLength8 = dataProc.Convert78Type2(fileLength5, fileLength5.Length);
            fileSizeInt = BitConverter.ToInt32(fileLength8, 0);

            // [5]
            // Close ZDL
            var ffsMsgClose = this.CheckFfsRespondenceMsgReceived(fFindClose, deviceId);
            return ffsMsgClose == MidiConstants.ZFFS_ERR_OK;
        }

        private bool CheckFFindFirstMsgReceived(byte[] fFindFirst, byte deviceId, ref byte[] fFindFirstMsg)
        {
            // Resends find-first until a data-send reply for FFileFirstCommand arrives; the reply
            // frame goes back through fFindFirstMsg.
            int retryNum = 0;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }

                this.SendMessage(fFindFirst);

                if (!this._isMessageReturn)
                {
                    retryNum++;
                    continue;
                }

                if (this._replyReturn == null)
                {
                    retryNum++;
                    continue;
                }

                fFindFirstMsg = this._replyReturn.ToArray();

                if (!this.IsCorrectCommandReplyFfsMessage(fFindFirstMsg, MidiConstants.FFileFirstCommand, deviceId))
                {
                    retryNum++;
                    continue;
                }

                done = true;
            }
            return true;
        }

        private bool CheckGetStorageDataList(byte deviceId, byte[] fileNameBytes, int fileSizeInt, ref byte[] dataReturnTotal)
        {
            // Reads a whole file. It opens the file read-only, then for each block sends an FRead
            // request, sends an ack that brings the data frame, and sends an ack whose code must
            // be OK, adding each block's count until fileSizeInt is reached. Any failure closes
            // the handle and starts again from the open. After success the handle is closed once
            // more and that result decides the return. A file of size 0 reads nothing and yields
            // an empty array.
            int retryNum = 0;

            var fFsAck = SysExMessageByte.FfsAck;
            fFsAck[3] = deviceId;

            var fileOpen = SysExMessageByte.FOpen;
            fileOpen[3] = deviceId;

            var fcbBytes7 = new byte[] { };

            var fileOpenMode = MidiConstants.FFS_O_RDONLY;
            var fileOpenMode7 = new byte[] { fileOpenMode, 0x00, 0x00, 0x00, 0x00 };
            var fileOpenMode7_ = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00 };


            var eox = new byte[] { MidiConstants.Eox };

            // The open frame is the template, the read-only mode packed into five bytes, five zero
            // bytes, the 13-byte name from the find-first reply, and EOX.
            var fOpenMsg = FunctionCommons.AddBytes(new List<byte[]>()
            {
                fileOpen,
                fileOpenMode7,
                fileOpenMode7_,
                fileNameBytes,
                eox
            });

            var fClose = SysExMessageByte.FClose;
            fClose[3] = deviceId;

            byte[] fCloseMsg = null;

            bool done = false;

            while (!done)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }

                if (!this.CheckFOpenMsgReceived(fOpenMsg, deviceId, ref fcbBytes7, true))
                {
                    retryNum++;
                    continue;
                }

                // The close frame needs the handle from this open, so it is rebuilt on each
                // attempt.
                fCloseMsg = FunctionCommons.AddBytes(new List<byte[]>()
                {
                    fClose,
                    fcbBytes7,
                    eox
                });
                var dataProc = new DataProc();

                var dataReadSplitLoop = 0;

                // Each FRead asks for NumberBlockData bytes; the count at reply bytes 11 to 15
                // says how many the device actually returns.
                var readCountMaxByte = BitConverter.GetBytes(MidiConstants.NumberBlockData);
                var readCountMaxByte8 = dataProc.Convert87Type2(readCountMaxByte, readCountMaxByte.Length);

                var readFailed = false;

                // Each attempt reads the file from its start, so blocks kept from a failed attempt
                // are dropped.
                dataReturnTotal = new byte[] { };

                while (dataReadSplitLoop < fileSizeInt)
                {
                    var fRead = SysExMessageByte.FRead;
                    fRead[3] = deviceId;

                    var fReadMsg = FunctionCommons.AddBytes(new List<byte[]>()
                    {
                        fRead,
                        fcbBytes7,
                        readCountMaxByte8,
                        eox
                    });

                    this.SendMessage(fReadMsg);

                    if (!this._isMessageReturn || this._replyReturn == null)
                    {
                        readFailed = true;
                        break;
                    }

                    var fReadReturnMsg = this._replyReturn.ToArray();

                    if (!this.IsCorrectCommandReplyFfsMessage(fReadReturnMsg, MidiConstants.FReadCommand, deviceId))
                    {
                        readFailed = true;
                        break;
                    }

                    var counterBytes = fReadReturnMsg.SubArrayDeepClone(11, 5);
                    var counterBytes8 = dataProc.Convert78Type2(counterBytes, counterBytes.Length);
                    var counterInt = BitConverter.ToInt32(counterBytes8, 0);

                    this.SendMessage(fFsAck);

                    if (!this._isMessageReturn || this._replyReturn == null)
                    {
                        readFailed = true;
                        break;
                    }

                    var fReadReturnData = this._replyReturn.ToArray();

                    if (!this.IsCorrectCommandReplyFfsMessage(fReadReturnData, MidiConstants.FReadCommand, deviceId))
                    {
                        readFailed = true;
                        break;
                    }


                    // The data frame is 11 header bytes, the 7-bit body, five CRC bytes and EOX.
                    // For a 60-byte frame the body is 60 - 17 = 43 bytes at 11 to 53, and the CRC
                    // is bytes 54 to 58.
                    var dataBody7Length = fReadReturnData.Length - 4 - 13;
                    var dataBody7 = fReadReturnData.SubArrayDeepClone(11, dataBody7Length);
                    var crc32Bytes7 = fReadReturnData.SubArrayDeepClone(fReadReturnData.Length - 6, 5);

                    if (!this.CheckDataIntegrity(dataBody7, crc32Bytes7))
                    {
                        readFailed = true;
                        break;
                    }

                    dataReturnTotal = FunctionCommons.Combine(dataReturnTotal, dataProc.Convert78(dataBody7));

                    this.SendMessage(fFsAck);

                    if (!this._isMessageReturn || this._replyReturn == null)
                    {
                        readFailed = true;
                        break;
                    }

                    var fsAckMsg = this._replyReturn.ToArray();
                    if (!this.IsCorrectReplyFfsMessage(fsAckMsg, MidiConstants.FfsRespondenceFileSystemFunctionCode, deviceId))
                    {
                        readFailed = true;
                        break;
                    }

                    var fileSystemCode5 = fsAckMsg.SubArrayDeepClone(6, 5);
                    var fileSystemCode8 = dataProc.Convert78Type2(fileSystemCode5, fileSystemCode5.Length);
                    var fileSystemInt = BitConverter.ToInt32(fileSystemCode8, 0);
                    if (fileSystemInt != MidiConstants.ZFFS_ERR_OK)
                    {
                        readFailed = true;
                        break;
                    }

                    // Progress follows the device's count, not the decoded body length; the loop
                    // ends once the counts reach fileSizeInt.
                    dataReadSplitLoop += counterInt;
                }

                if (readFailed)
                {
                    retryNum++;

                    // Closes the failed attempt's handle before the next open; the close result is
                    // not checked.
                    this.CheckFfsRespondenceMsgReceived(fCloseMsg, deviceId);

                    continue;
                }

                done = true;
            }

            // not in loop, always close correctly
            var ffsCloseCode = this.CheckFfsRespondenceMsgReceived(fCloseMsg, deviceId);
            return ffsCloseCode == MidiConstants.ZFFS_ERR_OK;
        }

        private bool CheckFOpenMsgReceived(byte[] fOpen, byte deviceId, ref byte[] fcbBytes7, bool isRetry)
        {
            // Opens a file and returns its five-byte handle from reply bytes 11 to 15 once the
            // open reply is valid and the following FfsAck returns OK. With isRetry false, a
            // single failed attempt returns false and leaves retrying to the caller.
            int retryNum = 0;

            while (true)
            {
                if (retryNum >= MidiConstants.RetryNumber)
                {
                    return false;
                }

                this.SendMessage(fOpen);

                if (this._isMessageReturn && this._replyReturn != null)
                {
                    var replyFOpenMsg = this._replyReturn.ToArray();

                    if (this.IsCorrectCommandReplyFfsMessage(replyFOpenMsg, MidiConstants.FOpen, deviceId))
                    {
                        var ffsAck = SysExMessageByte.FfsAck;
                        ffsAck[3] = deviceId;

                        this.SendMessage(ffsAck);

                        if (this._isMessageReturn && this._replyReturn != null)
                        {
                            var ffsAckReturnMsg = this._replyReturn.ToArray();

                            if (this.IsCorrectReplyFfsMessage(ffsAckReturnMsg, MidiConstants.FfsRespondenceFileSystemFunctionCode,
                                deviceId))
                            {
                                var dataProc = new DataProc();
                                var fileSystemCode5 = ffsAckReturnMsg.SubArrayDeepClone(6, 5);
                                var fileSystemCode8 = dataProc.Convert78Type2(fileSystemCode5, fileSystemCode5.Length);
                                var intFileSystem = BitConverter.ToInt32(fileSystemCode8, 0);

                                if (intFileSystem == MidiConstants.ZFFS_ERR_OK)
                                {
                                    // File Control Block (FCB)
                                    fcbBytes7 = replyFOpenMsg.SubArrayDeepClone(11, 5);
                                    return true;
                                }
                            }
                        }
                    }
                }

                if (!isRetry)
                {
                    return false;
                }

                retryNum++;
            }
        }

        private bool CheckWriteFileList(byte deviceId, List<byte> dataBytes, string filePath)
        {
            // Writes a file by deleting it, opening it in create mode and sending the data in
            // blocks of at most NumberBlockData bytes, each acknowledged with an OK code. A failed
            // block closes the handle and restarts from the delete; after success, the final close
            // decides the result.
            FunctionCommons.LogDebugMethodStart();

            try
            {
                var retryNum = 0;

                // cmd(('F', 'O', channel, 0, ofName, 0x01, 0, 0, 0, 0, 0, 0xF7)
                var fileOpen = SysExMessageByte.FOpen;
                fileOpen[3] = deviceId;
                var fileOpenMode = MidiConstants.FFS_O_CREATE;
                var fileOpenMode7 = new byte[] { fileOpenMode, 0x00, 0x00, 0x00, 0x00 };
                var fileOpenMode7_ = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00 };
                var fileNameBytes = new byte[13];

                var fileNameSrc = TextConst.TextEncoding.GetBytes(filePath);

                for (var i = 0; i < fileNameSrc.Length; i++)
                {
                    fileNameBytes[i] = fileNameSrc[i];
                }

                var eox = new byte[] { MidiConstants.Eox };

                fileOpen = FunctionCommons.AddBytes(new List<byte[]>()
                {
                    fileOpen,
                    fileOpenMode7,
                    fileOpenMode7_,
                    fileNameBytes,
                    eox
                });

                var fcbBytes7 = new byte[] { };

                // cmd(('F', 'W', channel, 0x00, 0x00, 0x71, 0x00, fcb, count{2}, buf, crc32{5}, 0xF7
                var fClose = SysExMessageByte.FClose;
                fClose[3] = deviceId;

                byte[] fCloseMsg = null;

                while (true)
                {
                    if (retryNum >= MidiConstants.RetryNumber)
                    {
                        return false;
                    }

                    // Delete ZDL file
                    var checkDelete = this.DeleteZdl(deviceId, filePath, false);
                    // A missing file is accepted here; any other non-OK delete result ends the
                    // write with false, without a retry.
                    if (checkDelete != MidiConstants.ZFFS_ERR_OK && checkDelete != MidiConstants.ZFFS_ERR_FILE_NOTFIND)
                    {
                        return false;
                    }

                    // A single open attempt; this loop does the retrying and deletes the file
                    // again on each pass.
                    if (!this.CheckFOpenMsgReceived(fileOpen, deviceId, ref fcbBytes7, false))
                    {
                        retryNum++;
                        continue;
                    }


                    fCloseMsg = FunctionCommons.AddBytes(new List<byte[]>()
                    {
                        fClose,
                        fcbBytes7,
                        eox
                    });

                    var dataListLoops = new List<byte[]>();

                    // Splits the data into blocks of NumberBlockData with a shorter last block: if
                    // NumberBlockData were 1024, 2500 bytes would give blocks of 1024, 1024 and
                    // 452. Empty data gives no blocks, so the file is created empty and then
                    // closed.
                    for (var i = 0; i < dataBytes.Count; i += dataBytes.Count() - i <= MidiConstants.NumberBlockData ? dataBytes.Count() - i : MidiConstants.NumberBlockData)
                    {
                        var infoLoop = dataBytes.GetRange(i, dataBytes.Count() - i <= MidiConstants.NumberBlockData ? dataBytes.Count() - i : MidiConstants.NumberBlockData);
                        dataListLoops.Add(infoLoop.ToArray());
                    }

                    var dataProc = new DataProc();

                    var fFsAck = SysExMessageByte.FfsAck;
                    fFsAck[3] = deviceId;

                    var writeFailed = false;

                    foreach (var item in dataListLoops)
                    {
                        // cmd(('F', 'W', channel, fcb_, bufSize{2}, buf, crc32{5}, 0xF7)
                        var fWrite = SysExMessageByte.FWrite;
                        fWrite[3] = deviceId;
                        // The block length is packed as five 7-bit bytes from its four
                        // machine-order bytes, and the CRC is computed over the 8-bit block before
                        // conversion.
                        var bufferCount = BitConverter.GetBytes(item.Count());
                        var bufferCount8 = dataProc.Convert87Type2(bufferCount, bufferCount.Length);

                        var info8arr7 = dataProc.Convert87(item);
                        var infoCrc = dataProc.CalcCrc32(item, (uint)item.Count());
                        var infoCrcByte = BitConverter.GetBytes(infoCrc);
                        var infoCrc8arr7 = dataProc.Convert87Type2(infoCrcByte, infoCrcByte.Length);

                        var fWriteMsg = new List<byte[]>()
                        {
                            fWrite,
                            fcbBytes7,
                            bufferCount8,
                            info8arr7,
                            infoCrc8arr7,
                            eox
                        };
                        fWrite = FunctionCommons.AddBytes(fWriteMsg);

                        this.SendMessage(fWrite);

                        if (!this._isMessageReturn || this._replyReturn == null)
                        {
                            writeFailed = true;
                            break;
                        }

                        var fWriteReplyMsg = this._replyReturn.ToArray();

                        if (!this.IsCorrectCommandReplyFfsMessage(fWriteReplyMsg, MidiConstants.FWriteCommand, deviceId))
                        {
                            writeFailed = true;
                            break;
                        }

                        // The ack sent after the write reply brings back the file-system result
                        // for that block.
                        this.SendMessage(fFsAck);

                        if (!this._isMessageReturn || this._replyReturn == null)
                        {
                            writeFailed = true;
                            break;
                        }

                        var fsAckMsg = this._replyReturn.ToArray();
                        if (!this.IsCorrectReplyFfsMessage(fsAckMsg, MidiConstants.FfsRespondenceFileSystemFunctionCode, deviceId))
                        {
                            writeFailed = true;
                            break;
                        }

                        var fileSystemCode5 = fsAckMsg.SubArrayDeepClone(6, 5);
                        var fileSystemCode8 = dataProc.Convert78Type2(fileSystemCode5, fileSystemCode5.Length);
                        var fileSystemInt = BitConverter.ToInt32(fileSystemCode8, 0);
                        if (fileSystemInt != MidiConstants.ZFFS_ERR_OK)
                        {
                            writeFailed = true;
                            break;
                        }
                    }

                    if (!writeFailed)
                    {
                        break;
                    }

                    retryNum++;

                    // Closes the failed attempt's handle before the next delete and open; the
                    // close result is not checked.
                    this.CheckFfsRespondenceMsgReceived(fCloseMsg, deviceId);
                }

                // Reached only after every block has been written with an OK code.
                var ffsCloseCode = this.CheckFfsRespondenceMsgReceived(fCloseMsg, deviceId);
                return ffsCloseCode == MidiConstants.ZFFS_ERR_OK;
            }
            finally
            {
                FunctionCommons.LogDebugMethodEnd();
            }
        }
        #endregion
    }
}
