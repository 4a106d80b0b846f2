/*
 * Checks the Framework helpers: DataProc's 7-bit packings and CRC against the Core SysEx codecs,
 * the hex and model-id parsers, the numbered free-file-name search, the patch-name and comment
 * validators, and SafeReadFile's waiting on a locked file. Each test gets its own folder from
 * TestFiles.NewDir, which Dispose deletes. The packing test pins DataProc and
 * ZoomSysEx/SysExMessage to the same byte layouts, so changing either codec alone fails it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SYDALIX.Core.Message;
using SYDALIX.Core.Message.Zoom;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using Xunit;

namespace SYDALIX.Tests
{
    public class FrameworkTests : IDisposable
    {
        private readonly string _dir = TestFiles.NewDir("fw");

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void DataProc_PackingsRoundTripAndAgreeWithCoreMessages()
        {
            var dp = new DataProc();
            // The fixed seed makes the random payloads the same on every run.
            var rnd = new Random(5);
            // 8-to-7 packing works in groups of seven data bytes, so the sizes cover empty, a
            // partial group, one full group and more than two groups.
            foreach (var n in new[] { 0, 6, 7, 15 })
            {
                var data = new byte[n];
                rnd.NextBytes(data);
                var p7 = dp.Convert87(data);
                Assert.Equal(ZoomSysEx.Convert87(data), p7);
                // Every packed byte must have its high bit clear to be valid SysEx data.
                Assert.True(p7.All(b => b < 0x80));
                Assert.Equal(data, dp.Convert78(p7));
                Assert.Equal(ZoomSysEx.Convert78(p7), dp.Convert78(p7));
            }
            foreach (var v in new[] { 0x12345678, -2 })
            {
                // Four bytes (32 bits) become five 7-bit bytes; -2 checks that the top bits of a
                // negative value survive the round trip.
                var n7 = dp.Convert87Type2(BitConverter.GetBytes(v), 4);
                Assert.Equal(SysExMessage.Shift87(BitConverter.GetBytes(v)), n7);
                Assert.Equal(v, BitConverter.ToInt32(dp.Convert78Type2(n7, 5), 0));
                Assert.Equal(v, SysExMessage.ToInt32(n7));
            }
            // 300 = 2 × 128 + 44, so the low 7 bits give 0x2C and the next 7 bits give 0x02; 16383
            // is the largest value two bytes hold.
            Assert.Equal(new byte[] { 0x2C, 0x02 }, dp.ConvertNumberToBytes(300, 2));
            Assert.Equal(16383u, dp.ConvertBytesToNumber(dp.ConvertNumberToBytes(16383, 2), 2));
            var check = Encoding.ASCII.GetBytes("123456789");
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII text "123456789".
            Assert.Equal(0xCBF43926u, dp.CalcCrc32(check, (uint)check.Length));
        }

        [Fact]
        public void ParseModelIdAndHex_AcceptHexAndRejectBadInput()
        {
            // The 0x prefix is optional; 0x8F000001 does not fit a positive int, so it comes back
            // as a negative value.
            Assert.Equal(0x5F0201, FunctionCommons.ParseModelIDStr("005F0201"));
            Assert.Equal(unchecked((int)0x8F000001), FunctionCommons.ParseModelIDStr("0x8F000001"));
            // An empty digit part, a non-hex digit and nine digits must each be rejected.
            foreach (var bad in new[] { "0x", "G5", "0x123456789" })
                Assert.Throws<FormatException>(() => FunctionCommons.ParseModelIDStr(bad));

            // The second argument decides whether a 0x prefix is accepted; sixteen F digits give
            // -1.
            Assert.Equal(0x1F, FunctionCommons.ParseHexString("0x1f", true));
            Assert.Equal(-1, FunctionCommons.ParseHexString("FFFFFFFFFFFFFFFF", false));
            Assert.Throws<FormatException>(() => FunctionCommons.ParseHexString("0x1f", false));
        }

        [Fact]
        public void NonDuplicateFileName_GivesFirstFreeNumberedName()
        {
            var path = Path.Combine(_dir, "a.zptc");
            Assert.Equal(path, FunctionCommons.NonDuplicateFileName(path));
            File.WriteAllText(path, "");
            // A directory with the candidate name also counts as taken, so the search moves on to
            // "(2)".
            Directory.CreateDirectory(Path.Combine(_dir, "a (1).zptc"));
            Assert.Equal(Path.Combine(_dir, "a (2).zptc"), FunctionCommons.NonDuplicateFileName(path));
        }

        [Fact]
        public void ValidatePatchNameAndComment_Branches()
        {
            Assert.Equal(ValidationError.NullOrSpace, FunctionCommons.ValidatePatchName("  "));
            Assert.Equal(ValidationError.ValidPatchName, FunctionCommons.ValidatePatchName("クリーン Tone"));
            Assert.Equal(ValidationError.Invalid, FunctionCommons.ValidatePatchName(new string('A', 33)));
            // The emoji is a surrogate pair outside the accepted characters.
            Assert.Equal(ValidationError.Invalid, FunctionCommons.ValidatePatchName("Tone\U0001F600"));
            Assert.Equal(ValidationError.Invalid, FunctionCommons.ValidatePatchName("Tab\tName"));

            Assert.Equal(ValidationError.NullOrSpace, FunctionCommons.ValidateComment(""));
            Assert.Equal(ValidationError.ValidComment, FunctionCommons.ValidateComment("歪み\r\nline 2"));
            // This comment has fewer characters than CommentMaxLength and is still rejected, so
            // the limit is not a plain character count.
            Assert.Equal(ValidationError.Invalid, FunctionCommons.ValidateComment(new string('あ', Configuration.CommentMaxLength / 2 + 1)));
        }

        [Fact]
        public async Task SafeReadFile_WaitsForLockedFileAndFailsFastOnMissingFile()
        {
            var path = Path.Combine(_dir, "FLST_SEQ.ZT2");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            // FileShare.None locks out other readers until the stream is disposed 150 ms later, so
            // SafeReadFile has to retry and then succeed.
            var held = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var release = Task.Run(() => { Thread.Sleep(150); held.Dispose(); });
            Assert.Equal(new byte[] { 1, 2, 3 }, FunctionCommons.SafeReadFile(path, 20, 50));
            await release;

            held = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // With the smaller arguments the file is still locked when retrying stops, so an
            // IOException reaches the caller.
            Assert.ThrowsAny<IOException>(() => FunctionCommons.SafeReadFile(path, 2, 10));
            held.Dispose();
            var watch = Stopwatch.StartNew();
            // A missing file must fail at once and not wait out retries, despite arguments far
            // larger than in the locked case.
            Assert.Throws<FileNotFoundException>(() => FunctionCommons.SafeReadFile(Path.Combine(_dir, "none"), 100, 1000));
            Assert.True(watch.ElapsedMilliseconds < 1000);
        }
    }
}
