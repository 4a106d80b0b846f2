/*
 * Appends timestamped lines to one shared log file. All WriteLog overloads funnel into Write,
 * which builds the text outside the lock and then writes it under _lock, opening the file on first
 * use. CallerName labels lines with a method from the call stack. Open or write failures drop the
 * line instead of reaching the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SYDALIX.Framework.Constant;

namespace SYDALIX.Framework.Common
{
    /// <summary>
    /// Appends log lines to Log\SYDALIX.log under TextConst.ResourcePath. One instance per
    /// process; writes are serialised. Dispose closes the file; a later write opens it again.
    /// </summary>
    public class LogProvider : IDisposable
    {
        /// <summary>
        /// Single shared instance; the private constructor keeps callers from making another, so
        /// every line goes through one _lock and one writer.
        /// </summary>
        public static LogProvider Instance { get; } = new LogProvider();

        private readonly object _lock = new object();
        private StreamWriter _writer;

        private LogProvider()
        {
        }

        public void WriteLog(string message)
        {
            Write(LogLevels.INFO, null, message);
        }

        public void WriteLog(string message, LogLevels level)
        {
            Write(level, null, message);
        }

        /// <summary>depth names the method in the line: 1 is the caller of WriteLog, 2 its caller.</summary>
        public void WriteLog(string message, LogLevels level, int depth)
        {
            Write(level, CallerName(depth), message);
        }

        public void WriteLog(string message, LogLevels level, LogModules module)
        {
            Write(level, module.ToString(), message);
        }

        public void WriteLog(string message, Exception ex, LogLevels level)
        {
            Write(level, null, message + ": " + ex);
        }

        public void WriteLog(Exception ex)
        {
            Write(LogLevels.Error, null, ex.ToString());
        }

        public void WriteLog(Exception ex, LogLevels level)
        {
            Write(level, null, ex.ToString());
        }

        /// <summary>Name of the method depth frames above the method calling this one.</summary>
        internal static string CallerName(int depth)
        {
            // The + 1 skips CallerName's own frame. For example, LogError(ex, 1) asks for frame 2:
            // frame 0 is CallerName, frame 1 is LogError, and frame 2 is the method that called
            // LogError.
            var method = new StackFrame(depth + 1).GetMethod();
            // A missing frame yields "?". A method without a declaring type gives ".Name".
            return method == null ? "?" : method.DeclaringType?.Name + "." + method.Name;
        }

        internal void Write(LogLevels level, string source, string message)
        {
            // A null source leaves out the bracketed source field. The thread id tells apart lines
            // written by concurrent threads.
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}]{3} {4}",
                                     DateTime.Now,
                                     level,
                                     Thread.CurrentThread.ManagedThreadId,
                                     source == null ? "" : " [" + source + "]",
                                     message);
            lock (_lock)
            {
                try
                {
                    // If opening fails, _writer stays null, so the next Write tries to open the
                    // file again.
                    if (_writer == null)
                    {
                        var folder = Path.Combine(TextConst.ResourcePath, "Log");
                        Directory.CreateDirectory(folder);
                        // Append keeps earlier lines. ReadWrite sharing lets other handles read or
                        // write the file while this one holds it.
                        _writer = new StreamWriter(new FileStream(Path.Combine(folder, "SYDALIX.log"),
                                                                  FileMode.Append,
                                                                  FileAccess.Write,
                                                                  FileShare.ReadWrite))
                        {
                            // Each line reaches the file at once, without waiting for Dispose.
                            AutoFlush = true
                        };
                    }
                    _writer.WriteLine(line);
                }
                catch (IOException)
                {
                    // Logging never breaks the caller; the line is lost.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public void Dispose()
        {
            // Taking the same lock as Write keeps Dispose from closing the writer in the middle of
            // a line.
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
