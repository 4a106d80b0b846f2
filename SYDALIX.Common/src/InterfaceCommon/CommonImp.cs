/*
 * Links the app to a MIDI unit through MidiInteract and keeps two local folders in step with it: a
 * mirror of the unit's effect list that also takes incoming .zptc files, and one dump file per
 * patch slot. A connect opens a port, reads identity and layout into the shared DeviceProperty
 * singleton, copies the effect list, then waits on _dumpLock until a handler on the MIDI thread
 * has written every requested patch dump. After NotificationFolderDevice, files dropped into the
 * effect folder are sent to their slots, copied into the dump folder and deleted, and a pending
 * restore batch is counted down on the way. Effect add and remove edit the list file and write it
 * back to the unit, and the update checks compare server text files and the model list with local
 * versions. Most device steps are skipped when TextConst.IsRealDevice is false, so the local
 * folders stand in for the unit.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using SYDALIX.Core;
using SYDALIX.Core.EffectFile;
using SYDALIX.Core.EffectListFile;
using SYDALIX.Core.Helper;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.Core.PatchFile;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using SYDALIX.Framework.JsonUti;
using SYDALIX.Multimedia.Midi;

namespace SYDALIX.Common.InterfaceCommon
{
    /// <summary>
    /// Runs the device jobs over MidiInteract. TextConst.FolderPatchEffect mirrors the unit's
    /// FLST_SEQ.ZT2 and takes the .zptc files to write to the unit; TextConst.folderPatchDump holds
    /// one "index - slot.zptc" per patch as dumped. The update checks read Service.ServerAddress:
    /// AppVersion.txt, Firmware/{ModelId}.txt and Device/{ModelId}.png.
    /// </summary>
    public class CommonImp : ICommon
    {
        /// <summary>
        /// Name of the effect list file, used both on the unit and for its local copy in
        /// FolderPatchEffect.
        /// </summary>
        private const string FileList = "FLST_SEQ.ZT2";
        /// <summary>
        /// Shared device state: connection flags, identity and patch layout; Slot, SlotLabel and
        /// the dump handler all read their layout from here.
        /// </summary>
        private readonly DeviceProperty _property = DeviceProperty.Instance();
        /// <summary>
        /// Serializes ConnectDevice so two connects cannot open ports at the same time.
        /// </summary>
        private readonly object _connectLock = new object();
        /// <summary>
        /// Guards _dumped and is the monitor that DumpAllPatches waits on and
        /// OnPatchDataDumpReceived pulses.
        /// </summary>
        private readonly object _dumpLock = new object();
        /// <summary>
        /// Null whenever no link is open; Close sets it to null before releasing the old instance.
        /// </summary>
        private MidiInteract _midi;
        /// <summary>
        /// Number of dump replies handled since the last DumpAllPatches started, counted whether or
        /// not the write succeeded.
        /// </summary>
        private int _dumped;
        private DelayedFileChangeNotifier _notifier;
        /// <summary>
        /// One-shot flag set by StartMultiPatchDump and cleared by the next WritePatchFiles run.
        /// </summary>
        private bool _multiDump;
        /// <summary>
        /// Paths of the restore in progress, compared ignoring case; null when no restore is
        /// pending.
        /// </summary>
        private HashSet<string> _restoreFiles;
        /// <summary>
        /// _restoreCount counts restore files actually written; _restoreTotal is the figure the
        /// caller passed, reported as given.
        /// </summary>
        private int _restoreCount, _restoreTotal;

        public event Action<bool> DeviceChanged;
        public event Action<uint, uint, uint> PatchDataChanged;
        public event Action<int, int> RestoreEnded;

        public int InputDeviceID
        {
            // Null-conditional plus ?? gives -1 while _midi is null, that is, before a connect or
            // after Close.
            get { return _midi?.InputDeviceID ?? -1; }
        }

        #region Link

        /// <summary>
        /// Opens the first MIDI port whose unit answers, fills DeviceProperty, mirrors the effect
        /// list and dumps every patch; only then IsConnected is set and DeviceChanged(true) raised.
        /// Errors are thrown as their innermost exception (OutputDeviceException,
        /// FileNotFoundException for a unit without effect list, NotSupportedException for a model
        /// that AllZDL2.lst does not list).
        /// </summary>
        public void ConnectDevice(bool isFirst)
        {
            // In simulated mode Device.ConnectDevice decides the result and no port, lock or dump
            // is involved.
            if (!TextConst.IsRealDevice)
            {
                DeviceChanged?.Invoke(Device.ConnectDevice());
                return;
            }
            lock (_connectLock)
            {
                // A second call while already linked does nothing and raises no event.
                if (_midi != null && _property.IsConnected)
                {
                    return;
                }
                try
                {
                    // Close first so a half-open instance left by an earlier failed attempt is
                    // released before a new port is tried.
                    Close();
                    Open();
                    // Synchronizing stays true for the whole read and dump; the finally block
                    // clears it on success and on failure.
                    _property.Synchronizing = true;
                    byte id = _property.ComDeviceID;
                    int ret = 0;
                    byte[] list;
                    try
                    {
                        // ret is filled by the call, so the filter below can tell "file not found"
                        // apart from other read errors.
                        list = _midi.ReadStorageDataListFromDevice(id, FileList, ref ret);
                    }
                    catch (Exception) when (ret == MidiConstants.ZFFS_ERR_FILE_NOTFIND)
                    {
                        // Only a missing-file error code becomes FileNotFoundException; any other
                        // exception passes on to the outer catch unchanged.
                        throw new FileNotFoundException(FileList);
                    }
                    Check(list != null, "read " + FileList);
                    // The mirror folder is emptied before the fresh list is written, so leftovers
                    // from an earlier unit are removed.
                    EmptyFile(TextConst.FolderPatchEffect);
                    File.WriteAllBytes(Path.Combine(TextConst.FolderPatchEffect, FileList), list);
                    ReadMemoryUsage();
                    // Blocks until every patch dump has arrived or the timeout in DumpAllPatches
                    // throws.
                    DumpAllPatches();
                }
                catch (Exception ex)
                {
                    FunctionCommons.LogError(ex);
                    Close();
                    // Unwraps to the innermost cause, so callers see for example the
                    // FileNotFoundException rather than a wrapper.
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                    }
                    throw ex;
                }
                finally
                {
                    _property.Synchronizing = false;
                }
                // Set only after every step succeeded, and still inside the lock, so a concurrent
                // ConnectDevice returns early afterwards.
                _property.IsConnected = true;
            }
            // Raised outside the lock, so handlers that call back into this class do not run while
            // _connectLock is held.
            DeviceChanged?.Invoke(true);
        }

        public void DisconnectDevice()
        {
            // Captures the state before clearing it, so DeviceChanged(false) fires once and a
            // repeated call stays silent.
            bool wasOnline = _property.IsConnected || _midi != null;
            _property.IsConnected = false;
            if (TextConst.IsRealDevice)
            {
                Close();
            }
            if (wasOnline)
            {
                DeviceChanged?.Invoke(false);
            }
        }

        /// <summary>Tries each MIDI port in turn; the unit answers on one of them.</summary>
        private void Open()
        {
            // Input and output use the same port number; the first port whose Connect succeeds is
            // kept.
            for (int port = 0; port < InputDevice.DeviceCount; port++)
            {
                _midi = new MidiInteract(port, port, null);
                // Subscribed before Connect, so dumps that arrive on this instance reach
                // OnPatchDataDumpReceived.
                _midi.PatchDataDumpReceived += OnPatchDataDumpReceived;
                int deviceId = 0;
                byte[] version = null, zdl = null, ptc = null, layout = null, info = null;
                if (_midi.Connect(ref deviceId, ref version, ref zdl, ref ptc, ref layout, ref info))
                {
                    FillProperty(deviceId, version, zdl, ptc, layout, info);
                    return;
                }
                // A port that does not answer is disconnected and disposed before the next one is
                // tried.
                Close();
            }
            // Reached with _midi null when every port failed or there are no ports; ConnectDevice
            // turns it into its own rethrow.
            throw new IOException("No MIDI unit answered");
        }

        private void Close()
        {
            // The field is cleared first, so other methods test null from here on, even if
            // Disconnect throws.
            var midi = _midi;
            _midi = null;
            if (midi == null)
            {
                return;
            }
            try
            {
                // A failing Disconnect is only logged, so Dispose still runs.
                midi.Disconnect();
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
            }
            midi.Dispose();
        }

        /// <summary>
        /// Identity: packed id and the version's 4 characters. Support-ZDL reply body from [5]:
        /// N7(gen) N7(region low) N7(region high) UseUnitNum, then 64 region levels. Support-patch
        /// body: N7(gen) N7(region low) N7(region high) N7(useUnitNum), then 4-byte group texts up
        /// to the F7. Advanced patch information: v2 total, size, per group, per bank, then display
        /// mode and, for group, bank and patch, the number offset and formats 0001..1000. The
        /// file-system info body from [11]: N7(maximum number of files) N7(number of files).
        /// </summary>
        private void FillProperty(int deviceId, byte[] version, byte[] zdl, byte[] ptc, byte[] layout, byte[] info)
        {
            var p = _property;
            var dp = new DataProc();
            // n7 decodes a five-byte field at offset i into a uint through DataProc; v2 reads a
            // two-byte number from layout.
            Func<byte[], int, uint> n7 = (b, i) => BitConverter.ToUInt32(dp.Convert78Type2(b.SubArrayDeepClone(i, 5), 5), 0);
            Func<int, uint> v2 = i => dp.ConvertBytesToNumber(layout.SubArrayDeepClone(i, 2), 2);
            p.ComDeviceIDFull = deviceId;
            // The short id is bits 16 to 23 of the full id: 0x00AB1234 gives 0xAB.
            p.ComDeviceID = (byte)((deviceId >> 16) & 0xFF);
            p.ComVersion = TextConst.TextEncoding.GetString(version).TrimEnd('\0');
            p.ZDLSupportGen = n7(zdl, 5);
            // The 64-bit region mask is built from two 32-bit fields, the high one shifted left by
            // 32.
            p.ZDLSupportRegion = n7(zdl, 10) | ((ulong)n7(zdl, 15) << 32);
            p.ZDLUseUnitNum = zdl[20];
            p.ZDLRegionLvl = zdl.SubArrayDeepClone(21, 64);
            p.PtcSupportGen = n7(ptc, 5);
            p.PtcSupportRegion = n7(ptc, 10) | ((ulong)n7(ptc, 15) << 32);
            p.PtcUseUnitNum = n7(ptc, 20);
            p.PtcGroupDispText = new List<GroupDispText>();
            // The test i + 4 < Length leaves out the last byte: for a 34-byte reply, entries start
            // at 25 and 29, and the loop stops at 33.
            for (int i = 25; i + 4 < ptc.Length; i += 4)
            {
                p.PtcGroupDispText.Add(new GroupDispText
                {
                    GroupDispTextNo1 = ptc[i],
                    GroupDispTextNo2 = ptc[i + 1],
                    GroupDispTextNo3 = ptc[i + 2],
                    GroupDispTextNo4 = ptc[i + 3]
                });
            }
            p.PtcTotalNumberOfPatches = v2(5);
            p.PtcOnePatchDataSize = v2(7);
            p.PtcNumberOfPatchesInAGroup = v2(9);
            p.PtcNumberOfPatchesInABank = v2(11);
            p.PatchDispMode = layout[13];
            p.PtcOffsetOfGroupNumber = layout[14];
            p.PtcGroupDispFormat0001 = layout[15];
            p.PtcGroupDispFormat0010 = layout[16];
            p.PtcGroupDispFormat0100 = layout[17];
            p.PtcGroupDispFormat1000 = layout[18];
            p.PtcOffsetOfBankNumber = layout[19];
            p.PtcBankDispFormat0001 = layout[20];
            p.PtcBankDispFormat0010 = layout[21];
            p.PtcBankDispFormat0100 = layout[22];
            p.PtcBankDispFormat1000 = layout[23];
            p.PtcOffsetOfPatchNumber = layout[24];
            p.PtcPatchDispFormat0001 = layout[25];
            p.PtcPatchDispFormat0010 = layout[26];
            p.PtcPatchDispFormat0100 = layout[27];
            p.PtcPatchDispFormat1000 = layout[28];
            // These two counts come from the file-system info reply and are cast from uint to int.
            p.FfsInforeadNumberOfFiles = (int)n7(info, 11);
            p.CurrentNumberOfFiles = (int)n7(info, 16);
        }

        /// <summary>
        /// Updates the size figures only when the query succeeds; on failure or with no link the
        /// old values stay.
        /// </summary>
        private void ReadMemoryUsage()
        {
            int total = 0, free = 0;
            if (_midi != null && _midi.CheckMemoryUsage(_property.ComDeviceID, ref total, ref free))
            {
                _property.FDiskfreeTotalSize = total;
                _property.FDiskfreeFreeSize = free;
            }
        }

        /// <summary>
        /// Requests every patch; each dump is written by OnPatchDataDumpReceived, which this waits
        /// for (the dumps are raised on MidiInteract's dispatcher thread).
        /// </summary>
        private void DumpAllPatches()
        {
            // Dump files of an earlier unit are deleted first, so the folder ends up with one file
            // per slot of this unit.
            EmptyFile(TextConst.folderPatchDump);
            lock (_dumpLock)
            {
                // Reset under the lock, because the handler increments _dumped on another thread.
                _dumped = 0;
            }
            uint total = _property.PtcTotalNumberOfPatches;
            // Every slot is requested before the first wait, and the replies are counted as they
            // come in.
            for (uint i = 0; i < total; i++)
            {
                Slot(i, out uint g, out uint b, out uint p);
                _midi.GetPatch(g, b, p);
            }
            lock (_dumpLock)
            {
                // Each Wait restarts the timeout, so it bounds the gap between two replies, not
                // the whole dump; with a total of 0 nothing is awaited.
                while (_dumped < total)
                {
                    if (!Monitor.Wait(_dumpLock, MidiConstants.TimeoutExtreme))
                    {
                        // Thrown to ConnectDevice, which logs it, closes the link and rethrows it.
                        throw new TimeoutException("Patch dump");
                    }
                }
            }
        }

        /// <summary>
        /// Runs on MidiInteract's dispatcher thread for each patch dump reply.
        /// </summary>
        private void OnPatchDataDumpReceived(uint groupNo, uint bankNo, uint patchNo, byte[] content)
        {
            try
            {
                // Reverses Slot: group 2, bank 5, patch 7 with 100 per group and 10 per bank gives
                // 2*100 + 5*10 + 7 = 257.
                uint index = groupNo * _property.PtcNumberOfPatchesInAGroup + bankNo * _property.PtcNumberOfPatchesInABank + patchNo;
                // patchLock keeps this write from overlapping EmptyFile and the writes in
                // WritePatchFiles on the dump folder.
                lock (_property.patchLock)
                {
                    File.WriteAllBytes(
                        Path.Combine(TextConst.folderPatchDump, GetPatchFileName(new DirectoryInfo(TextConst.folderPatchDump), index)),
                        content);
                }
                PatchDataChanged?.Invoke(groupNo, bankNo, patchNo);
            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown, so one bad dump does not stop the count.
                FunctionCommons.LogError(ex);
            }
            finally
            {
                lock (_dumpLock)
                {
                    // Counted in finally, so a failed write still advances DumpAllPatches instead
                    // of leaving it waiting until the timeout.
                    _dumped++;
                    Monitor.PulseAll(_dumpLock);
                }
            }
        }

        #endregion

        #region Patches

        /// <summary>
        /// From now on a .zptc that appears in FolderPatchEffect is written to the slot its name
        /// starts with.
        /// </summary>
        public void NotificationFolderDevice()
        {
            // The folder is created first so the notifier has something to watch.
            Directory.CreateDirectory(TextConst.FolderPatchEffect);
            _notifier = new DelayedFileChangeNotifier(TextConst.FolderPatchEffect);
            // Each notification passes the watched folder to WritePatchFiles.
            _notifier.Changed += WritePatchFiles;
        }

        /// <summary>
        /// Writes the folder's .zptc files to their slots (all in one packet after
        /// StartMultiPatchDump or when several are waiting), refreshes the dump copies, raises
        /// PatchDataChanged and ends a restore batch once all of its files are done. In the
        /// simulated mode the dump folder stands for the unit.
        /// </summary>
        private void WritePatchFiles(string folder)
        {
            // Only files whose name starts with a number are taken, in slot order; "12 - A:3.zptc"
            // gives 12.
            var files = Directory.GetFiles(folder, TextConst.PatchFilePattern).Where(f => FileIndex(f) >= 0).OrderBy(FileIndex).ToList();
            if (files.Count == 0)
            {
                return;
            }
            // More than one waiting file also switches to the one-packet write, even without
            // StartMultiPatchDump.
            bool multi = _multiDump || files.Count > 1, done = false;
            // Cleared at once, so the flag applies to this batch only.
            _multiDump = false;
            _property.NonLockSync = true;
            try
            {
                var contents = files.Select(f =>
                {
                    // Each file's number is split into group, bank and patch offsets with the
                    // current layout.
                    Slot((uint)FileIndex(f), out uint g, out uint b, out uint p);
                    return new PatchContent
                    {
                        GroupOffset = g,
                        BankOffset = b,
                        PatchOffset = p,
                        PatchBytes = FunctionCommons.SafeReadFile(f, 10, 50)
                    };
                }).ToList();
                if (TextConst.IsRealDevice)
                {
                    Check(_midi != null, "link");
                    // c is used only by the single-file path, where contents holds exactly one
                    // entry.
                    var c = contents[0];
                    Check(
                        multi
                            ? _midi.WriteAllPatch(
                                contents,
                                (int)(_property.PtcTotalNumberOfPatches / Math.Max(1, _property.PtcNumberOfPatchesInAGroup)),
                                (int)(_property.PtcNumberOfPatchesInAGroup / Math.Max(1, _property.PtcNumberOfPatchesInABank)),
                                (int)_property.PtcNumberOfPatchesInABank)
                            : _midi.WritePatch(c.GroupOffset, c.BankOffset, c.PatchOffset, c.PatchBytes),
                        "write patch");
                }
                // Marks the unit write as finished; a throw before this leaves done false, so
                // EndRestore does not count these files.
                done = true;
                for (int i = 0; i < files.Count; i++)
                {
                    var c = contents[i];
                    // Short files are padded to the patch size with zero bytes: 100 bytes read
                    // with a size of 200 gives 200 bytes.
                    var body = new byte[Math.Max(c.PatchBytes.Length, (int)_property.PtcOnePatchDataSize)];
                    c.PatchBytes.CopyTo(body, 0);
                    lock (_property.patchLock)
                    {
                        File.WriteAllBytes(
                            Path.Combine(
                                TextConst.folderPatchDump,
                                GetPatchFileName(new DirectoryInfo(TextConst.folderPatchDump), (uint)FileIndex(files[i]))),
                            body);
                    }
                    PatchDataChanged?.Invoke(c.GroupOffset, c.BankOffset, c.PatchOffset);
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                // Any failure in the batch marks the unit as lost and ends the link, which raises
                // DeviceChanged(false).
                _property.IsDisconnected = true;
                DisconnectDevice();
            }
            finally
            {
                // The folder's files are deleted whether the write worked or not, so the same
                // files are not sent twice.
                files.ForEach(File.Delete);
                _property.NonLockSync = false;
                EndRestore(files, done);
            }
        }

        /// <summary>
        /// Each batch file found in the restore set is removed from it and counted only when
        /// written is true; files outside the set are ignored.
        /// </summary>
        private void EndRestore(List<string> files, bool written)
        {
            if (_restoreFiles == null)
            {
                return;
            }
            foreach (var f in files)
            {
                if (_restoreFiles.Remove(f) && written)
                {
                    _restoreCount++;
                }
            }
            // The restore stays open until every registered path has passed through a batch.
            if (_restoreFiles.Count > 0)
            {
                return;
            }
            // Cleared before raising, so RestoreEnded fires once per AddRestoreFiles.
            _restoreFiles = null;
            RestoreEnded?.Invoke(_restoreCount, _restoreTotal);
        }

        /// <summary>Registers the FolderPatchEffect paths of a restore; RestoreEnded follows when all are written.</summary>
        public void AddRestoreFiles(string[] paths, int total)
        {
            // The paths have to match what Directory.GetFiles returns for FolderPatchEffect, apart
            // from case, or EndRestore will never remove them.
            _restoreFiles = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            _restoreCount = 0;
            _restoreTotal = total;
        }

        /// <summary>The next batch of files in FolderPatchEffect goes to the unit in one packet.</summary>
        public void StartMultiPatchDump()
        {
            _multiDump = true;
        }

        /// <summary>
        /// Parses the patch file, changes its name and writes the file back in place; no device
        /// call is made here.
        /// </summary>
        public void UpdatePatchName(string path, string name)
        {
            var patch = Patch.ParserPatchFile(path);
            patch.PatchNameStr = name;
            File.WriteAllBytes(path, Patch.PatchFileToBytes(patch));
        }

        /// <summary>
        /// isEnglish picks which of the two comment texts is replaced; the other one is kept.
        /// </summary>
        public void UpdatePatchComment(string path, string comment, bool isEnglish)
        {
            var patch = Patch.ParserPatchFile(path);
            if (isEnglish)
            {
                patch.TextCkEnStr = comment;
            }
            else
            {
                patch.TextCkJpStr = comment;
            }
            File.WriteAllBytes(path, Patch.PatchFileToBytes(patch));
        }

        /// <summary>Sends the patch file to the unit's edit buffer.</summary>
        public void SelectPatch(string path)
        {
            if (!TextConst.IsRealDevice)
            {
                return;
            }
            // A missing link or a failed select both end in the same IOException.
            Check(_midi != null && _midi.SelectPatch(FunctionCommons.SafeReadFile(path, 10, 50)), "select patch");
        }

        /// <summary>The file of slot index in dir, or the name it gets: "index - slot.zptc".</summary>
        public string GetPatchFileName(DirectoryInfo dir, uint index)
        {
            // The pattern finds candidates by prefix; the FileIndex test keeps only a file whose
            // leading number is exactly index.
            var file = dir.Exists ? dir.GetFiles(index + " - *").FirstOrDefault(f => FileIndex(f.Name) == index) : null;
            // A new name is built from the slot's label, so a file found on disk is used even if
            // its label part no longer matches.
            return file?.Name ?? string.Format(TextConst.PatchFileFormat, index, StaticMethod.FormatString(SlotLabel(index)));
        }

        public void EmptyFile(string folder)
        {
            // Held so no dump or patch write puts a file into the folder while it is being
            // emptied; subfolders are left alone.
            lock (_property.patchLock)
            {
                foreach (var file in Directory.GetFiles(folder))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// The part of the file name before the first '-' is trimmed and parsed; a name without a
        /// leading number gives -1.
        /// </summary>
        private static int FileIndex(string path)
        {
            return int.TryParse(Path.GetFileName(path).Split('-')[0].Trim(), out int index) ? index : -1;
        }

        private void Slot(uint index, out uint group, out uint bank, out uint patch)
        {
            // Math.Max keeps a zero count from the unit from dividing by zero.
            uint perGroup = Math.Max(1, _property.PtcNumberOfPatchesInAGroup), perBank = Math.Max(1, _property.PtcNumberOfPatchesInABank);
            group = index / perGroup;
            bank = index % perGroup / perBank;
            // With 100 per group and 10 per bank, index 257 gives group 2, bank 5, patch 7.
            patch = index % perGroup % perBank;
        }

        /// <summary>The slot's label as the unit shows it (the patch list's labels, ':' between parts).</summary>
        private string SlotLabel(uint index)
        {
            var p = _property;
            if (p.PatchDispMode == 1 || p.PatchDispMode == 2)
            {
                // Modes 1 and 2 number the slots flatly, mode 1 from 0 and mode 2 from 1: index 0
                // shows "1" in mode 2.
                return (index + p.PatchDispMode - 1).ToString();
            }
            Slot(index, out uint g, out uint b, out uint n);
            g += p.PtcOffsetOfGroupNumber;
            // Group format 4 takes the unit's group text by the offset group number; any other
            // format uses Digits.
            string group = p.PtcGroupDispFormat0001 == 4 ? p.PtcGroupDispText[(int)g].ToString()
                : Digits(g, p.PtcGroupDispFormat0001, p.PtcGroupDispFormat0010, p.PtcGroupDispFormat0100, p.PtcGroupDispFormat1000);
            string bank = Digits(
                b + p.PtcOffsetOfBankNumber,
                p.PtcBankDispFormat0001,
                p.PtcBankDispFormat0010,
                p.PtcBankDispFormat0100,
                p.PtcBankDispFormat1000);
            return string.Join(
                ":",
                new[] { group, bank }.Where(s => s.Length > 0).Concat(new[]
                {
                    Digits(
                        n + p.PtcOffsetOfPatchNumber,
                        p.PtcPatchDispFormat0001,
                        p.PtcPatchDispFormat0010,
                        p.PtcPatchDispFormat0100,
                        p.PtcPatchDispFormat1000)
                }));
        }

        /// <summary>Four decimal digits from the ones upward: format 1 digit, 2 'A'.., 3 'a'.., else left out.</summary>
        private static string Digits(uint value, params byte[] formats)
        {
            string text = "";
            foreach (byte format in formats)
            {
                // The ones digit is taken first and the value shifted down, so the four formats
                // apply to ones, tens, hundreds and thousands in that order.
                char digit = (char)(value % 10);
                value /= 10;
                if (format >= 1 && format <= 3)
                {
                    // Prepending builds the text from the right: 12 with formats 1,1,0,0 gives
                    // "12", and format 2 turns digit 0 into 'A'.
                    text = (char)("0Aa"[format - 1] + digit) + text;
                }
            }
            return text;
        }

        #endregion

        #region Effect list

        /// <summary>
        /// 1 writes the library's .ZD2 to the unit and adds its record (loaded) to its category;
        /// 0 marks the record not loaded and deletes the file on the unit; 2 writes the file again
        /// and marks the record loaded with the library's version. The list goes back with
        /// WriteFileList.
        /// </summary>
        public void UpdateFileZT2(uint id, int action)
        {
            string listPath = Path.Combine(TextConst.FolderPatchEffect, FileList);
            var categories = new EffectListParser().ParserEffectList(listPath);
            // Effects are matched by the first four bytes of TypeNum read as a uint.
            var record = categories.SelectMany(c => c.EffectContents).FirstOrDefault(e => BitConverter.ToUInt32(e.TypeNum, 0) == id);
            // FileNameStr is fixed-length, so the name ends at its first NUL character.
            string fileName = record == null ? null : new string(record.FileNameStr).Split('\0')[0];
            if (action == 0)
            {
                // Removing requires a record; an id not in the list throws.
                Check(record != null, "effect " + id);
                record.IsLoaded = 0;
                // The list is saved and sent before the file is deleted on the unit.
                SaveList(listPath, categories);
                if (TextConst.IsRealDevice)
                {
                    _midi?.DeleteZdl(_property.ComDeviceID, fileName);
                }
            }
            else
            {
                // The library file also yields the ZDLFck whose category and version the record
                // takes.
                string zd2 = FindLibraryEffect(id, out ZDLFck zdl);
                Check(zd2 != null, "library effect " + id);
                if (record == null)
                {
                    fileName = Path.GetFileName(zd2);
                    // The category is matched by byte 4 of its start marker; a new category gets
                    // that byte in both markers.
                    var category = categories.FirstOrDefault(c => c.StartCategory[4] == zdl.Category);
                    if (category == null)
                    {
                        category = new CategoryEffect
                        {
                            StartCategory = ParserConstants.StartCategory.ToArray(),
                            EffectContents = new List<EffectContent>(),
                            EndCategory = ParserConstants.EndCategory.ToArray()
                        };
                        category.StartCategory[4] = category.EndCategory[4] = zdl.Category;
                        categories.Add(category);
                    }
                    record = new EffectContent
                    {
                        FileNameStr = Fixed(fileName, 13),
                        TypeNum = BitConverter.GetBytes(id),
                        Reserve = new byte[3]
                    };
                    category.EffectContents.Add(record);
                }
                record.VersionStr = Fixed(new string(zdl.VerStr), 4);
                record.IsLoaded = 1;
                if (TextConst.IsRealDevice)
                {
                    // The effect file goes to the unit before the list is saved, so a failed write
                    // throws before the list marks it loaded.
                    Check(
                        _midi != null && _midi.WriteZDL(_property.ComDeviceID, fileName, FunctionCommons.SafeReadFile(zd2, 10, 50).ToList()),
                        "write " + fileName);
                }
                SaveList(listPath, categories);
            }
            // Adding or removing an effect changes free space on the unit, so the figures are read
            // again.
            ReadMemoryUsage();
            TextConst.RefreshUi = true;
        }

        /// <summary>
        /// Sets Favorite on every record with the id, duplicates included; SaveList then writes the
        /// list under the unit's FileList name.
        /// </summary>
        public void EditFavoriteZdlOnZdlList(string listPath, uint id, byte favorite)
        {
            var categories = new EffectListParser().ParserEffectList(listPath);
            foreach (var record in categories.SelectMany(c => c.EffectContents).Where(e => BitConverter.ToUInt32(e.TypeNum, 0) == id))
            {
                record.Favorite = favorite;
            }
            SaveList(listPath, categories);
        }

        /// <summary>Writes the list to the mirror and to the unit.</summary>
        private void SaveList(string listPath, List<CategoryEffect> categories)
        {
            // The local copy is written before the unit copy, so a failed unit write leaves the
            // local file already changed.
            var bytes = new EffectListParser().ParserEffectListToBytes(categories);
            File.WriteAllBytes(listPath, bytes);
            if (TextConst.IsRealDevice)
            {
                Check(_midi != null && _midi.WriteFileList(_property.ComDeviceID, FileList, bytes.ToList()), "write " + FileList);
            }
        }

        /// <summary>The library's .ZD2 (folderServer/type/*.ZD2) of the effect id.</summary>
        private static string FindLibraryEffect(uint id, out ZDLFck zdl)
        {
            zdl = null;
            // Every .ZD2 below folderServer is parsed until one's Type equals id; on a miss zdl
            // holds the last parsed file or null.
            foreach (var path in Directory.GetFiles(TextConst.folderServer, "*.ZD2", SearchOption.AllDirectories))
            {
                var table = new System.Collections.Hashtable();
                zdl = new SYDALIX.Core.EffectFile.Effect().ParserEffectFile(path, ref table);
                if (zdl.Type == id)
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Encodes the text, copies at most length bytes into a zeroed buffer and decodes it again:
        /// "AB.ZD2" in 13 becomes six characters followed by seven NULs.
        /// </summary>
        private static char[] Fixed(string text, int length)
        {
            var bytes = new byte[length];
            var source = TextConst.TextEncoding.GetBytes(text);
            Array.Copy(source, bytes, Math.Min(length, source.Length));
            return TextConst.TextEncoding.GetChars(bytes);
        }

        #endregion

        #region Model and updates

        /// <summary>
        /// Empty when the model list has no entry for the unit's full id or cannot be read.
        /// </summary>
        public string GetDeviceName()
        {
            return FindModel()?.ModelName ?? "";
        }

        /// <summary>The unit's picture from the server into folderServer as TextConst.Icon; a failed download keeps the last one.</summary>
        public void GetIconDevice()
        {
            try
            {
                var model = FindModel();
                if (model == null)
                {
                    return;
                }
                using (var client = new CustomWebClient())
                {
                    // The file is written only after the download finished, so a failure leaves
                    // the previous picture untouched.
                    File.WriteAllBytes(
                        Path.Combine(TextConst.folderServer, TextConst.Icon),
                        client.DownloadData(Address("Device/" + model.ModelId + ".png")));
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
            }
        }

        /// <summary>True when the server's AppVersion.txt is newer than App.config's appVersion.</summary>
        public bool CheckAppVersion()
        {
            // A missing or unreadable server or config value makes the result false.
            return IsNewer(ServerText("AppVersion.txt"), ConfigurationManager.AppSettings["appVersion"]);
        }

        /// <summary>True when the server's Firmware/{ModelId}.txt is newer than the unit's version.</summary>
        public bool CheckDeviceVersion(int deviceId)
        {
            // Uses the id passed in for the model lookup but the connected unit's version for the
            // comparison.
            var model = ReadModels().FirstOrDefault(m => FunctionCommons.ParseModelIDStr(m.ModelId) == deviceId);
            return model != null && IsNewer(ServerText("Firmware/" + model.ModelId + ".txt"), _property.ComVersion);
        }

        /// <summary>The unit's loaded effects whose version differs from the library's.</summary>
        public List<EffectRows> CheckUpdateEffect()
        {
            var effecter = new Effecter();
            // The dummy effect and removed entries are skipped; versions are compared without
            // trailing NULs.
            return effecter.GetEffectDevice().Where(r => r.id != MidiConstants.DummyEffectID && !r.IsRemove
                && r.version.TrimEnd('\0') != effecter.GetAnEffectPool(r.id).version.TrimEnd('\0')).ToList();
        }

        private Model FindModel()
        {
            try
            {
                // Matches on ComDeviceIDFull, the unpacked id kept by FillProperty; a read or
                // parse error gives null.
                return ReadModels().FirstOrDefault(m => FunctionCommons.ParseModelIDStr(m.ModelId) == _property.ComDeviceIDFull);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                return null;
            }
        }

        private static List<Model> ReadModels()
        {
            // Reads the model list that Service.ConnectServer stored in folderServer.
            return new JsonUti().JsonToObject(Path.Combine(TextConst.folderServer, "AllZDL2.lst")).Models;
        }

        private static string Address(string file)
        {
            // A trailing '/' on the base address is dropped so the path has a single separator.
            return Service.ServerAddress.TrimEnd('/') + "/" + file;
        }

        private static string ServerText(string file)
        {
            try
            {
                using (var client = new CustomWebClient())
                {
                    // Failures are logged and give null, which IsNewer treats as "not newer".
                    return client.DownloadString(Address(file)).Trim();
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                return null;
            }
        }

        private static bool IsNewer(string latest, string current)
        {
            // Compared as System.Version, not as text: "1.10" is newer than "1.9".
            return Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;
        }

        #endregion

        /// <summary>
        /// Turns a false result of a device call into an IOException naming the job.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if (!ok)
            {
                throw new IOException("Device job failed: " + what);
            }
        }
    }
}
