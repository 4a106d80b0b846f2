/*
 * Debounces a stream of values and raises Changed once with the latest value after changes stop
 * for WaitTime milliseconds, or after about MaxWaitTime while they keep coming. Change records the
 * value and queues a single delayed Notify on a dispatcher; later changes only set the wait flag,
 * which keeps that pending Notify sleeping. Values listed in InstantNotifyValues skip the delay
 * and fire on the caller's thread. The notifying flag keeps at most one delayed notify queued, and
 * both flags are touched only under _lock.
 */
namespace SYDALIX.Common
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows.Threading;

    public class DelayedChangeNotifier<T>
    {
        public bool NotifyOnChangeOnly;
        private T _lastValue;
        private T _lastNotifiedValue;
        private static readonly int DEFAULT_WAIT_TIME = 500;
        private static readonly int DEFAULT_MAX_WAIT_TIME = 3000;
        private Dispatcher dispatcher;
        private bool wait;
        private bool notifying;
        private readonly object _lock = new object();
        private readonly object _valueLock = new object();
        public delegate void ChangedHandler(T lastValue);

        public event ChangedHandler Changed;

        public DelayedChangeNotifier()
        {
            this.wait = true;
            this.WaitTime = DEFAULT_WAIT_TIME;
            this.MaxWaitTime = DEFAULT_MAX_WAIT_TIME;
            this._instantNotifyValues = new List<T>();
            Framework.Common.FunctionCommons.CreateDispatcher(delegate (Dispatcher d) {
                this.dispatcher = d;
            });
        }

        public void Change(T value)
        {
            lock (this._valueLock)
            {
                this._lastValue = value;
            }
            bool lockTaken = false;
            Monitor.Enter(this._lock, ref lockTaken);
            try
            {
                // An instant value is reported directly only when no delayed notify is pending,
                // and the lock is released first so handlers do not run under it. If one is
                // pending, the else branch runs and the pending loop sees the instant value in
                // _lastValue and fires without sleeping again.
                if (this._instantNotifyValues.Contains(value) && !this.notifying)
                {
                    Monitor.Exit(this._lock);
                    lockTaken = false;
                    this.Notify(value);
                }
                else
                {
                    this.wait = true;
                    if (!this.notifying)
                    {
                        this.notifying = true;
                        this.dispatcher.BeginInvoke(new Action(this.Notify), null);
                    }
                    Monitor.Exit(this._lock);
                    lockTaken = false;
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
                // Start does nothing on a running stopwatch, so elapsed time counts from the first
                // pass. With 500 and 3000, one change sleeps once and fires after about 500 ms;
                // changes every 100 ms keep resetting wait until elapsed reaches 3000, so the
                // event comes at most one WaitTime past MaxWaitTime.
                if (this.wait && ((watch.ElapsedMilliseconds < this.MaxWaitTime) && !this._instantNotifyValues.Contains(this._lastValue)))
                {
                    this.wait = false;
                    Monitor.Exit(this._lock);
                    lockTaken = false;
                    // The sleep runs on the dispatcher's thread and blocks it; each pass recurses
                    // once, so depth stays near MaxWaitTime / WaitTime.
                    Thread.Sleep(this.WaitTime);
                    this.Notify(watch);
                }
                else
                {
                    // notifying is cleared before the value is read, so a Change arriving after
                    // this point queues a fresh delayed notify instead of being lost.
                    this.notifying = false;
                    Monitor.Exit(this._lock);
                    lockTaken = false;
                    T lastValue = default(T);
                    lock (this._valueLock)
                    {
                        lastValue = this._lastValue;
                    }
                    this.Notify(lastValue);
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

        private void Notify(T value)
        {
            if (this.Changed != null)
            {
                // With NotifyOnChangeOnly set, a value equal to the last reported one is dropped;
                // _lastNotifiedValue starts as default(T), so a first value equal to default(T) is
                // dropped too. It is updated only while a handler is attached.
                if (!this.NotifyOnChangeOnly || !EqualityComparer<T>.Default.Equals(this._lastNotifiedValue, value))
                {
                    this._lastNotifiedValue = value;
                    if (this.Changed != null)
                    {
                        this.Changed(value);
                    }
                }
            }
        }

        public int WaitTime { get; set; }

        public int MaxWaitTime { get; set; }

        private readonly List<T> _instantNotifyValues;
        public List<T> InstantNotifyValues =>
            this._instantNotifyValues;
    }
}
