// Stand-in for the unit on the other end of the MIDI cable (with MidiLibrary.cs, which stands in
// for the Windows MIDI library). A plain simulation: every reply is computed from the request and
// the unit's state, a patch memory and a file storage loaded at start from a folder.
//
// Settings (App.config appSettings, else the default; UnitSettings.Values can be set from code, and
// SimulatedUnit.Plug() then builds a unit from them):
//   MidiUnit.Folder        folder loaded at start: FLST_SEQ.ZT2, *.ZD2 and other files go to the file
//                          storage, *.zptc files ("N - name.zptc", else in name order) fill the patch
//                          slots                                       default <program folder>\MidiUnit
//   MidiUnit.Plugged       true: plugged in at start (InputDevice.DeviceCount 1)       default true
//   MidiUnit.ModelId       packed model id as in AllZDL2.lst; its bits 16..23 are the device id byte
//                                                                                     default 0x006E0000
//   MidiUnit.Version       4 characters                                                default 1.00
//   MidiUnit.PatchCount / PatchSize / PatchesPerGroup / PatchesPerBank      default 200 / 1024 / 8 / 4
//   MidiUnit.PatchDisplay  16 hex bytes: display mode, then for group, bank and patch the number
//                          offset and formats 0001, 0010, 0100, 1000
//                                                     default 00 00 01 01 01 01 00 01 01 01 01 00 01 01 01 01
//   MidiUnit.ZdlGeneration / ZdlRegions (hex), ZdlUnits, ZdlRegionLevels (hex bytes, 7-bit, up to 64)
//                                                                                default 1 / 1 / 9 / 7F
//   MidiUnit.PtcGeneration / PtcRegions (hex), PtcUnits, GroupTexts (comma-separated, up to 4 chars each)
//                                                                                default 1 / 1 / 10 / ""
//   MidiUnit.StorageSize (bytes) / MaxFiles                                       default 8388608 / 255
//
// Replies (id = device id byte, xx = channel 00; N7 = DataProc.Convert87Type2 of 4 little-endian
// bytes, v2 = DataProc.ConvertNumberToBytes(x, 2), P7 = DataProc.Convert87):
//   identity       F0 7E 00 06 02 52 d6 d7 d8 d9 v0 v1 v2 v3 F7 (packed id = d8 | d9<<8 | d6<<16 | d7<<24)
//   support ZDL    F0 52 00 id 49 N7(gen) N7(regions low 32 bits) N7(regions high 32 bits) units
//                  levels[64] F7                      (gen at [5], regions at [10], [15], units [20], levels [21..84])
//   support patch  F0 52 00 id 4B N7(gen) N7(regions low) N7(regions high) N7(units) then 4 bytes
//                  per group text (zero-padded) F7    (gen [5], regions [10] [15], units [20], texts from [25])
//   patch layout   F0 52 00 id 43 v2(total) v2(size) v2(per group) v2(per bank) PatchDisplay[16] F7
//                  (display mode [13], group offset [14], formats [15..18], bank [19], [20..23], patch [24], [25..28])
//   respondence    F0 52 00 id 00 code F7
//   file system    status F0 52 00 id 60 01 N7(code) F7; data F0 52 00 id 60 04 cmd 00 00 00 00 payload F7
//                  info read payload: N7(maximum number of files) [11..15], N7(number of files) [16..20]
//                  disk free: N7(total) [11..15], N7(free) [16..20]; find first: 00×4, name[13] at [15],
//                  00 00, N7(size) at [30]; open: N7(handle) [11..15]; read: N7(count), then on the next
//                  ack P7(block) N7(crc32); write: N7(count)
//   file list flush F0 52 00 id 60 02 06 F7 when FLST_SEQ.ZT2 is stored, else …02 15 F7
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;

namespace SYDALIX.Multimedia.Midi
{
    /// <summary>The unit's settings: App.config appSettings over the defaults; settable from code.</summary>
    public static class UnitSettings
    {
        public static readonly Dictionary<string, string> Values = new Dictionary<string, string>
        {
            ["MidiUnit.Folder"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MidiUnit"),
            ["MidiUnit.Plugged"] = "true",
            ["MidiUnit.ModelId"] = "0x006E0000",
            ["MidiUnit.Version"] = "1.00",
            ["MidiUnit.PatchCount"] = "200",
            ["MidiUnit.PatchSize"] = "1024",
            ["MidiUnit.PatchesPerGroup"] = "8",
            ["MidiUnit.PatchesPerBank"] = "4",
            ["MidiUnit.PatchDisplay"] = "00 00 01 01 01 01 00 01 01 01 01 00 01 01 01 01",
            ["MidiUnit.ZdlGeneration"] = "1",
            ["MidiUnit.ZdlRegions"] = "1",
            ["MidiUnit.ZdlUnits"] = "9",
            ["MidiUnit.ZdlRegionLevels"] = "7F",
            ["MidiUnit.PtcGeneration"] = "1",
            ["MidiUnit.PtcRegions"] = "1",
            ["MidiUnit.PtcUnits"] = "10",
            ["MidiUnit.GroupTexts"] = "",
            ["MidiUnit.StorageSize"] = "8388608",
            ["MidiUnit.MaxFiles"] = "255",
        };

        static UnitSettings()
        {
            foreach (var key in Values.Keys.ToList())
            {
                var value = ConfigurationManager.AppSettings[key];
                if (value != null)
                {
                    Values[key] = value;
                }
            }
        }

        internal static string Text(string key)
        {
            return Values["MidiUnit." + key];
        }

        internal static int Int(string key)
        {
            return int.Parse(Text(key), CultureInfo.InvariantCulture);
        }

        internal static ulong Hex(string key)
        {
            return (ulong)FunctionCommons.ParseHexString(Text(key), true);
        }

        internal static byte[] HexBytes(string key)
        {
            return Text(key).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(h => Convert.ToByte(h, 16))
                            .ToArray();
        }
    }

    /// <summary>
    /// The simulated unit. Requests are queued by OutputDevice.Send and answered, in order, on the
    /// unit's own thread through InputDevice.SysExMessageReceived.
    /// </summary>
    public class SimulatedUnit
    {
        public const string FileListName = "FLST_SEQ.ZT2";
        private const int ErrGeneral = -1, ErrCrc = -3, ErrFull = -5;

        private static SimulatedUnit _current = bool.Parse(UnitSettings.Text("Plugged"))
                                                    ? new SimulatedUnit(UnitSettings.Text("Folder"))
                                                    : null;
        private readonly BlockingCollection<byte[]> _inbox = new BlockingCollection<byte[]>();
        private readonly DataProc _dp = new DataProc();
        private readonly Queue<byte[]> _ackReplies = new Queue<byte[]>();
        private readonly Dictionary<int, OpenFile> _handles = new Dictionary<int, OpenFile>();
        private int _lastHandle;
        private bool _finding;

        /// <summary>The unit plugged in, or null.</summary>
        public static SimulatedUnit Current
        {
            get { return _current; }
        }

        /// <summary>Plugs in a new unit built from UnitSettings, loading the given folder (default: the setting).</summary>
        public static SimulatedUnit Plug(string folder = null)
        {
            Unplug();
            return _current = new SimulatedUnit(folder ?? UnitSettings.Text("Folder"));
        }

        /// <summary>Pulls the cable: open input ports report an error and DeviceCount drops to 0.</summary>
        public static void Unplug()
        {
            var unit = Interlocked.Exchange(ref _current, null);
            if (unit == null)
            {
                return;
            }
            unit._inbox.CompleteAdding();
            InputDevice.Unplugged();
        }

        public SimulatedUnit(string folder)
        {
            ModelId = (int)UnitSettings.Hex("ModelId");
            Version = UnitSettings.Text("Version").PadRight(4).Substring(0, 4);
            PatchSize = UnitSettings.Int("PatchSize");
            PatchesPerGroup = UnitSettings.Int("PatchesPerGroup");
            PatchesPerBank = UnitSettings.Int("PatchesPerBank");
            StorageSize = UnitSettings.Int("StorageSize");
            MaxFiles = UnitSettings.Int("MaxFiles");
            Patches = Enumerable.Range(0, UnitSettings.Int("PatchCount")).Select(_ => new byte[PatchSize]).ToArray();
            Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(folder))
            {
                foreach (var path in Directory.GetFiles(folder).Where(f => !f.EndsWith(".zptc", StringComparison.OrdinalIgnoreCase)))
                {
                    Files[Path.GetFileName(path)] = File.ReadAllBytes(path);
                }
                var slot = 0;
                foreach (var path in Directory.GetFiles(folder, "*.zptc").OrderBy(f => f, StringComparer.Ordinal))
                {
                    var m = Regex.Match(Path.GetFileName(path), @"^(\d+) - ");
                    var index = m.Success ? int.Parse(m.Groups[1].Value) : slot++;
                    if (index < Patches.Length)
                    {
                        Patches[index] = Fit(File.ReadAllBytes(path));
                    }
                }
            }
            var thread = new Thread(Run) { IsBackground = true, Name = "Simulated MIDI unit" };
            thread.Start();
        }

        #region State (read by tests)
        public int ModelId { get; }
        public byte DeviceId
        {
            get { return (byte)((ModelId >> 16) & 0x7F); }
        }
        public string Version { get; }
        public int PatchSize { get; }
        public int PatchesPerGroup { get; }
        public int PatchesPerBank { get; }
        public int StorageSize { get; }
        public int MaxFiles { get; }
        public byte[][] Patches { get; }
        public byte[] EditBuffer { get; private set; }
        public Dictionary<string, byte[]> Files { get; }
        public bool PcMode { get; private set; }
        public bool AudioEnabled { get; private set; } = true;
        public bool BulkWrite { get; private set; }
        /// <summary>False: the unit takes messages but never answers.</summary>
        public bool Answering { get; set; } = true;
        /// <summary>True: the CRC of each patch dump is damaged on the way out.</summary>
        public bool CorruptDumps { get; set; }
        public int FreeSize
        {
            get { return StorageSize - Files.Values.Sum(f => f.Length); }
        }
        #endregion

        internal void Receive(byte[] message)
        {
            if (!_inbox.IsAddingCompleted)
            {
                _inbox.Add(message);
            }
        }

        private void Run()
        {
            foreach (var request in _inbox.GetConsumingEnumerable())
            {
                byte[] reply;
                lock (this)
                {
                    reply = Answer(request);
                }
                if (reply != null && Answering)
                {
                    InputDevice.Deliver(reply);
                }
            }
        }

        private byte[] Fit(byte[] body)
        {
            var patch = new byte[PatchSize];
            Buffer.BlockCopy(body, 0, patch, 0, Math.Min(body.Length, PatchSize));
            return patch;
        }

        /// <summary>The reply to one request, or null when the unit does not answer it.</summary>
        private byte[] Answer(byte[] m)
        {
            if (m.Length == 6 && m[1] == 0x7E && m[3] == 0x06 && m[4] == 0x01)
            {
                return Msg(
                    new byte[]
                    {
                        0xF0, 0x7E, 0x00, 0x06, 0x02, 0x52, DeviceId,
                        (byte)((ModelId >> 24) & 0x7F), (byte)(ModelId & 0x7F), (byte)((ModelId >> 8) & 0x7F)
                    },
                    TextConst.TextEncoding.GetBytes(Version));
            }
            if (m.Length < 6 || m[1] != 0x52 || m[3] != DeviceId)
            {
                return null;
            }
            switch (m[4])
            {
                case 0x52:
                    PcMode = true;
                    return Resp(0);
                case 0x53:
                    PcMode = false;
                    return Resp(0);
                case 0x56:
                    AudioEnabled = false;
                    return Resp(0);
                case 0x57:
                    AudioEnabled = true;
                    return Resp(0);
                case 0x05:
                    BulkWrite = true;
                    return Resp(0);
                case 0x04:
                    var code = BulkWrite ? 0 : 0x09;
                    BulkWrite = false;
                    return Resp(code);
                case 0x48:
                    return Head(
                        0x49,
                        N7(UnitSettings.Hex("ZdlGeneration")),
                        N7(UnitSettings.Hex("ZdlRegions")),
                        N7(UnitSettings.Hex("ZdlRegions") >> 32),
                        new[] { (byte)UnitSettings.Int("ZdlUnits") },
                        Fixed(UnitSettings.HexBytes("ZdlRegionLevels"), 64));
                case 0x4A:
                    return Head(
                        0x4B,
                        N7(UnitSettings.Hex("PtcGeneration")),
                        N7(UnitSettings.Hex("PtcRegions")),
                        N7(UnitSettings.Hex("PtcRegions") >> 32),
                        N7((ulong)UnitSettings.Int("PtcUnits")),
                        UnitSettings.Text("GroupTexts").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .SelectMany(t => Fixed(TextConst.TextEncoding.GetBytes(t.Trim()), 4)).ToArray());
                case 0x44:
                    return Head(
                        0x43,
                        V2(Patches.Length),
                        V2(PatchSize),
                        V2(PatchesPerGroup),
                        V2(PatchesPerBank),
                        Fixed(UnitSettings.HexBytes("PatchDisplay"), 16));
                case 0x46:
                    return Dump(m);
                case 0x45:
                    return WritePatch(m);
                case 0x4C:
                    var buffer = _dp.Convert78(m.Skip(5).Take(m.Length - 6).ToArray());
                    if (buffer.Length != PatchSize)
                    {
                        return Resp(0x07);
                    }
                    EditBuffer = buffer;
                    return Resp(0);
                case 0x60:
                    return FileSystem(m);
                default:
                    return null;
            }
        }

        private byte[] Dump(byte[] m)
        {
            var index = Slot(m);
            if (index < 0)
            {
                return Resp(0x0A);
            }
            var crc = _dp.CalcCrc32(Patches[index], (uint)PatchSize) ^ (CorruptDumps ? 1u : 0u);
            return Head(0x45, m.Skip(5).Take(6).ToArray(), V2(PatchSize), _dp.Convert87(Patches[index]), N7(crc));
        }

        private byte[] WritePatch(byte[] m)
        {
            var index = Slot(m);
            if (index < 0)
            {
                return Resp(0x0A);
            }
            if (m.Length < 19 || _dp.ConvertBytesToNumber(m.Skip(11).Take(2).ToArray(), 2) != PatchSize)
            {
                return Resp(0x07);
            }
            var body = _dp.Convert78(m.Skip(13).Take(m.Length - 19).ToArray());
            if (body.Length < PatchSize)
            {
                return Resp(0x07);
            }
            body = Fit(body);
            if ((uint)Num(m, m.Length - 6) != _dp.CalcCrc32(body, (uint)body.Length))
            {
                return Resp(0x08);
            }
            Patches[index] = body;
            return Resp(0);
        }

        /// <summary>Slot of the group, bank and patch numbers at [5..10], or -1 when out of range.</summary>
        private int Slot(byte[] m)
        {
            if (m.Length < 12)
            {
                return -1;
            }
            Func<int, int> v = i => (int)_dp.ConvertBytesToNumber(new[] { m[i], m[i + 1] }, 2);
            var index = v(5) * PatchesPerGroup + v(7) * PatchesPerBank + v(9);
            return v(9) < PatchesPerBank && index < Patches.Length ? index : -1;
        }

        private byte[] FileSystem(byte[] m)
        {
            var sub = m[5];
            if (sub == 0x21)
            {
                return _ackReplies.Count > 0 ? _ackReplies.Dequeue() : Stat(ErrGeneral);
            }
            _ackReplies.Clear();
            switch (sub)
            {
                case 0x20:
                    return Data(MidiConstants.FfsInforeadCommand, Stat(0), N7((ulong)MaxFiles), N7((ulong)Files.Count));
                case 0x22:
                    return Data(MidiConstants.FDiskfreeCommand, Stat(0), N7((ulong)StorageSize), N7((ulong)FreeSize));
                case 0x23:
                    var name = Name(m, 6);
                    _finding = true;
                    Files.TryGetValue(name, out var found);
                    return Data(
                        MidiConstants.FFileFirstCommand,
                        Stat(found != null ? 0 : MidiConstants.ZFFS_ERR_FILE_NOTFIND),
                        new byte[4],
                        Fixed(found != null ? TextConst.TextEncoding.GetBytes(name) : new byte[0], 13),
                        new byte[2],
                        N7((ulong)(found?.Length ?? 0)));
                case 0x24:
                    var wasFinding = _finding;
                    _finding = false;
                    return Stat(wasFinding ? 0 : ErrGeneral);
                case 0x25:
                    return Open(m[6] == MidiConstants.FFS_O_CREATE, Name(m, 16));
                case 0x26:
                    return Stat(_handles.Remove(Num(m, 6)) ? 0 : ErrGeneral);
                case 0x27:
                    return Read(m);
                case 0x28:
                    return Write(m);
                case 0x29:
                    return Stat(Files.Remove(Name(m, 6)) ? 0 : MidiConstants.ZFFS_ERR_FILE_NOTFIND);
                case 0x2A:
                    return Head(
                        0x60,
                        new byte[]
                        {
                            MidiConstants.FfsAckRespondence,
                            Files.ContainsKey(FileListName) ? MidiConstants.ACK : (byte)0x15
                        });
                default:
                    return Stat(ErrGeneral);
            }
        }

        private byte[] Open(bool create, string name)
        {
            var status = 0;
            if (create && !Files.ContainsKey(name))
            {
                if (Files.Count >= MaxFiles)
                {
                    status = ErrFull;
                }
                else
                {
                    Files[name] = new byte[0];
                }
            }
            else if (!Files.ContainsKey(name))
            {
                status = MidiConstants.ZFFS_ERR_FILE_NOTFIND;
            }
            var handle = 0;
            if (status == 0)
            {
                _handles[handle = ++_lastHandle] = new OpenFile { Name = name, Write = create };
            }
            return Data(MidiConstants.FOpen, Stat(status), N7((ulong)handle));
        }

        private byte[] Read(byte[] m)
        {
            if (!_handles.TryGetValue(Num(m, 6), out var file)
                || file.Write
                || !Files.TryGetValue(file.Name, out var data))
            {
                return Stat(ErrGeneral);
            }
            var count = Math.Max(0, Math.Min(Num(m, 11), data.Length - file.Position));
            var block = data.Skip(file.Position).Take(count).ToArray();
            file.Position += count;
            _ackReplies.Enqueue(Data(MidiConstants.FReadCommand, null, _dp.Convert87(block), N7(_dp.CalcCrc32(block, (uint)count))));
            return Data(MidiConstants.FReadCommand, Stat(0), N7((ulong)count));
        }

        private byte[] Write(byte[] m)
        {
            if (!_handles.TryGetValue(Num(m, 6), out var file) || !file.Write || m.Length < 22)
            {
                return Stat(ErrGeneral);
            }
            var count = Num(m, 11);
            var block = _dp.Convert78(m.Skip(16).Take(m.Length - 22).ToArray());
            var status = block.Length < count || (uint)Num(m, m.Length - 6) != _dp.CalcCrc32(block, (uint)count)
                             ? ErrCrc
                             : count > FreeSize ? ErrFull : 0;
            if (status == 0)
            {
                Files[file.Name] = Files[file.Name].Concat(block.Take(count)).ToArray();
            }
            return Data(MidiConstants.FWriteCommand, Stat(status), N7((ulong)(status == 0 ? count : 0)));
        }

        #region Message building
        private byte[] Data(byte command, byte[] ack, params byte[][] payload)
        {
            if (ack != null)
            {
                _ackReplies.Enqueue(ack);
            }
            return Head(
                0x60,
                new byte[] { MidiConstants.FfsFunctionCodeDataSend, command, 0, 0, 0, 0 },
                payload.SelectMany(p => p).ToArray());
        }

        private byte[] Stat(int code)
        {
            return Head(0x60, new[] { MidiConstants.FfsRespondenceFileSystemFunctionCode }, N7(unchecked((uint)code)));
        }

        private byte[] Resp(int code)
        {
            return Head(0x00, new[] { (byte)code });
        }

        private byte[] Head(byte functionCode, params byte[][] body)
        {
            return Msg(new byte[] { 0xF0, 0x52, 0x00, DeviceId, functionCode }, body);
        }

        private static byte[] Msg(byte[] head, params byte[][] body)
        {
            return head.Concat(body.SelectMany(b => b)).Concat(new byte[] { 0xF7 }).ToArray();
        }

        private byte[] N7(ulong value)
        {
            return _dp.Convert87Type2(BitConverter.GetBytes((uint)value), 4);
        }

        private byte[] V2(int value)
        {
            return _dp.ConvertNumberToBytes((uint)value, 2);
        }

        private int Num(byte[] m, int at)
        {
            return m.Length < at + 5 ? -1 : BitConverter.ToInt32(_dp.Convert78Type2(m.Skip(at).Take(5).ToArray(), 5), 0);
        }

        private static string Name(byte[] m, int at)
        {
            return m.Length < at + 13 ? "" : TextConst.TextEncoding.GetString(m, at, 13).TrimEnd('\0');
        }

        private static byte[] Fixed(byte[] bytes, int length)
        {
            var result = new byte[length];
            Buffer.BlockCopy(bytes, 0, result, 0, Math.Min(bytes.Length, length));
            return result;
        }
        #endregion

        private class OpenFile
        {
            public string Name;
            public bool Write;
            public int Position;
        }
    }
}
