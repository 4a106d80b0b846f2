/*
 * Collapses bursts of Created and Changed events from a file watcher into one Changed event
 * carrying the watched path. Each watcher event sets the wait flag and, if none is pending, queues
 * Notify on a dispatcher. Notify sleeps in WaitTime steps while new events keep arriving, capped
 * at roughly MaxWaitTime, then raises Changed on the dispatcher's thread. The wait and notifying
 * flags are shared with the watcher callbacks and guarded by _lock.
 */
namespace SYDALIX.Common
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Windows.Threading;

    internal class DelayedFileChangeNotifier
    {
        private static readonly int DEFAULT_WAIT_TIME = 500;
        private static readonly int DEFAULT_MAX_WAIT_TIME = 3000;
        private readonly string path;
        private readonly Watcher theWatcher;
        private bool wait;
        private bool notifying;
        private readonly object _lock = new object();
        private Dispatcher dispatcher;
        public delegate void NotifyEventHandler(string path);

        public event NotifyEventHandler Changed;

        public DelayedFileChangeNotifier(string path)
        {
            this.path = path;
            this.wait = true;
            this.theWatcher = new Watcher(path);
            this.theWatcher.Created += new FileSystemEventHandler(this.OnWatcherEvent);
            this.theWatcher.Changed += new FileSystemEventHandler(this.OnWatcherEvent);
            this.WaitTime = DEFAULT_WAIT_TIME;
            this.MaxWaitTime = DEFAULT_MAX_WAIT_TIME;
            Framework.Common.FunctionCommons.CreateDispatcher(delegate (Dispatcher d) {
                this.dispatcher = d;
            });
        }

        /// <summary>
        /// Runs on the watcher's thread and only flags and schedules, so several events within one
        /// WaitTime produce a single report.
        /// </summary>
        private void OnWatcherEvent(object sender, FileSystemEventArgs e)
        {
            lock (this._lock)
            {
                this.wait = true;
                if (!this.notifying)
                {
                    this.notifying = true;
                    this.dispatcher.BeginInvoke(new Action(this.Notify), null);
                }
            }
        }

        private void Notify()
        {
            this.Notify(new Stopwatch());
        }

        private void Notify(Stopwatch watch)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this._lock, ref lockTaken);
                watch.Start();
                // With the defaults, a save raising three events within 200 ms causes one or two
                // 500 ms sleeps and then one Changed; a file rewritten continuously still reports
                // after about 3000 ms.
                if (this.wait && (watch.ElapsedMilliseconds < this.MaxWaitTime))
                {
                    this.wait = false;
                    Monitor.Exit(this._lock);
                    lockTaken = false;
                    Thread.Sleep(this.WaitTime);
                    this.Notify(watch);
                }
                else
                {
                    this.notifying = false;
                    Monitor.Exit(this._lock);
                    lockTaken = false;
                    if (this.Changed != null)
                    {
                        // Handlers receive the path given to the constructor, not the path of the
                        // individual watcher event.
                        this.Changed(this.path);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this._lock);
                }
            }
        }

        public int WaitTime { get; set; }

        public int MaxWaitTime { get; set; }
    }
}
