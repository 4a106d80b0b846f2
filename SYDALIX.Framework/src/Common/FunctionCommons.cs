using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SYDALIX.Framework.Constant;

namespace SYDALIX.Framework.Common
{
    /// <summary>
    /// Helpers shared by all parts: byte arrays, files with retries, parsing, name and comment
    /// validation, threads and logging.
    /// </summary>
    public static class FunctionCommons
    {
        /// <summary>Longest patch name in TextConst.TextEncoding bytes.</summary>
        private const int PatchNameMaxLength = 32;

        private const string IllegalFilenameChars = "\\/:*?\"<>|";

        #region Arrays

        /// <summary>Copies length elements from index; throws when the range runs past the end.</summary>
        public static T[] SubArrayDeepClone<T>(this T[] data, int index, int length)
        {
            var result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        public static byte[] AddBytes(List<byte[]> parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>Appends bytes to the list and returns the same list.</summary>
        public static List<byte> AddBytes(List<byte> list, IEnumerable<byte> bytes)
        {
            list.AddRange(bytes);
            return list;
        }

        public static byte[] Combine(byte[] first, byte[] second)
        {
            return first.Concat(second).ToArray();
        }

        /// <summary>Rounds index up to the next multiple of n.</summary>
        public static int AlignUp(int index, int n)
        {
            return (index + n - 1) / n * n;
        }

        #endregion

        #region Files

        /// <summary>
        /// Runs action, retrying up to retries times with delayMs between tries while it fails with
        /// an IOException other than a missing file or folder (a file held by another process).
        /// </summary>
        private static T Retry<T>(Func<T> action, int retries, int delayMs)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return action();
                }
                catch (IOException e) when (!(e is FileNotFoundException) && !(e is DirectoryNotFoundException) && attempt < retries)
                {
                    Thread.Sleep(delayMs);
                }
            }
        }

        public static byte[] SafeReadFile(string path, int retries, int delayMs)
        {
            return Retry(() => File.ReadAllBytes(path), retries, delayMs);
        }

        public static FileStream SafeOpenFile(string path, FileMode mode, FileAccess access, FileShare share, int retries, int delayMs)
        {
            return Retry(() => new FileStream(path, mode, access, share), retries, delayMs);
        }

        /// <summary>Without overwrite an existing destination throws at once.</summary>
        public static void SafeCopyFile(string source, string destination, bool overwrite)
        {
            if (!overwrite && File.Exists(destination))
            {
                throw new IOException("File already exists: " + destination);
            }
            Retry(() =>
            {
                File.Copy(source, destination, true);
                return true;
            }, 10, 50);
        }

        /// <summary>Deletes every file and folder inside the folder, keeping the folder.</summary>
        public static void Empty(this DirectoryInfo directory)
        {
            foreach (var file in directory.GetFiles())
            {
                file.Delete();
            }
            foreach (var sub in directory.GetDirectories())
            {
                sub.Delete(true);
            }
        }

        public static void EmptyDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Empty(new DirectoryInfo(path));
            }
        }

        /// <summary>
        /// Returns path when no file or folder holds it, else the first free "name (n).ext" beside it.
        /// </summary>
        public static string NonDuplicateFileName(string path)
        {
            var folder = Path.GetDirectoryName(path) ?? "";
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            var candidate = path;
            for (int n = 1; File.Exists(candidate) || Directory.Exists(candidate); n++)
            {
                candidate = Path.Combine(folder, string.Format("{0} ({1}){2}", name, n, extension));
            }
            return candidate;
        }

        /// <summary>Drops the characters Windows forbids in file names (and control characters).</summary>
        public static string RemoveIllegalFilenameChars(string name)
        {
            return new string(name.Where(c => c >= ' ' && IllegalFilenameChars.IndexOf(c) < 0).ToArray()).Trim();
        }

        /// <summary>
        /// A usable Windows folder name: not blank, no forbidden character, not ending in a dot or
        /// space, not a reserved device name.
        /// </summary>
        public static bool IsFolderNameValid(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.EndsWith(".") || name.EndsWith(" ")
                || name.Any(c => c < ' ' || IllegalFilenameChars.IndexOf(c) >= 0))
            {
                return false;
            }
            var stem = name.Split('.')[0].Trim().ToUpperInvariant();
            return !(new[] { "CON", "PRN", "AUX", "NUL" }.Contains(stem)
                     || (stem.Length == 4
                         && (stem.StartsWith("COM") || stem.StartsWith("LPT"))
                         && stem[3] >= '1'
                         && stem[3] <= '9'));
        }

        #endregion

        #region Parsing and validation

        /// <summary>
        /// Parses a model id as AllZDL2.lst writes it: up to 8 hex digits with an optional "0x"
        /// prefix, e.g. "0x006E0000". The device-id byte sits in bits 16 to 23. Throws
        /// FormatException otherwise.
        /// </summary>
        public static int ParseModelIDStr(string modelId)
        {
            var digits = StripHexPrefix(modelId?.Trim() ?? "");
            if (digits.Length == 0 || digits.Length > 8)
            {
                throw new FormatException("Bad model id: " + modelId);
            }
            return unchecked((int)uint.Parse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Parses hex digits (at most 16) into a long. With allowPrefix a leading "0x" is accepted.
        /// Throws FormatException on anything else.
        /// </summary>
        public static long ParseHexString(string text, bool allowPrefix)
        {
            var digits = text?.Trim() ?? "";
            if (allowPrefix)
            {
                digits = StripHexPrefix(digits);
            }
            if (digits.Length == 0 || digits.Length > 16)
            {
                throw new FormatException("Bad hex string: " + text);
            }
            return unchecked((long)ulong.Parse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
        }

        private static string StripHexPrefix(string s)
        {
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s.Substring(2) : s;
        }

        private static bool IsStorable(string text)
        {
            return !text.Any(char.IsControl)
                   && TextConst.TextEncoding.GetString(TextConst.TextEncoding.GetBytes(text)) == text;
        }

        /// <summary>
        /// NullOrSpace for a blank name; ValidPatchName when it is storable in
        /// TextConst.TextEncoding within PatchNameMaxLength bytes; Invalid otherwise.
        /// </summary>
        public static ValidationError ValidatePatchName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return ValidationError.NullOrSpace;
            }
            return IsStorable(name) && TextConst.TextEncoding.GetByteCount(name) <= PatchNameMaxLength
                ? ValidationError.ValidPatchName
                : ValidationError.Invalid;
        }

        /// <summary>
        /// NullOrSpace for a blank comment; ValidComment when it is storable in
        /// TextConst.TextEncoding within Configuration.CommentMaxLength bytes (line breaks allowed);
        /// Invalid otherwise.
        /// </summary>
        public static ValidationError ValidateComment(string comment)
        {
            if (string.IsNullOrWhiteSpace(comment))
            {
                return ValidationError.NullOrSpace;
            }
            return IsStorable(comment.Replace("\r", "").Replace("\n", ""))
                   && TextConst.TextEncoding.GetByteCount(comment) <= Configuration.CommentMaxLength
                ? ValidationError.ValidComment
                : ValidationError.Invalid;
        }

        #endregion

        #region Threads and language

        /// <summary>
        /// Starts a background thread running a Dispatcher loop and hands that Dispatcher to
        /// callback on the new thread before the loop starts. Returns without waiting.
        /// </summary>
        public static void CreateDispatcher(Action<Dispatcher> callback)
        {
            new Thread(() =>
            {
                callback(Dispatcher.CurrentDispatcher);
                Dispatcher.Run();
            }) { IsBackground = true, Name = "Dispatcher" }.Start();
        }

        /// <summary>Runs action after the work already queued on task (at once when none is pending).</summary>
        public static void QueueAction(ref Task task, Action action)
        {
            task = task == null ? Task.Run(action) : task.ContinueWith(_ => action());
        }

        public static string CheckLanguagesSystem()
        {
            return CultureInfo.CurrentUICulture.Name;
        }

        /// <summary>True when the UI culture is ja-JP, the culture that gets the Japanese texts.</summary>
        public static bool IsJpLangCurrent()
        {
            return CheckLanguagesSystem() == "ja-JP";
        }

        #endregion

        #region Logging

        public static void LogDebug(string message)
        {
            LogProvider.Instance.Write(LogLevels.DEBUG, null, message);
        }

        public static void LogDebugFormat(string format, params object[] args)
        {
            LogProvider.Instance.Write(LogLevels.DEBUG, null, string.Format(format, args));
        }

        /// <summary>Logs message under the name of a method on the stack: depth 1 is the caller, 2 its caller.</summary>
        public static void LogDebugMethod(string message, int depth = 1, LogLevels level = LogLevels.DEBUG)
        {
            LogProvider.Instance.Write(level, LogProvider.CallerName(depth), message);
        }

        public static void LogDebugMethodStart()
        {
            LogProvider.Instance.Write(LogLevels.DEBUG, LogProvider.CallerName(1), "Start");
        }

        public static void LogDebugMethodEnd()
        {
            LogProvider.Instance.Write(LogLevels.DEBUG, LogProvider.CallerName(1), "End");
        }

        public static void LogError(Exception ex, int depth = 1)
        {
            LogProvider.Instance.Write(LogLevels.Error, LogProvider.CallerName(depth), ex.ToString());
        }

        public static void LogException(Exception ex)
        {
            LogProvider.Instance.Write(LogLevels.Error, LogProvider.CallerName(1), ex.ToString());
        }

        #endregion
    }
}
