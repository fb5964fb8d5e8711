// Stand-in for the Android main (UI) thread's looper: one thread runs the queued work, the timers and,
// after each batch and every 150 ms, the idle work (the text screen's refresh). It is also the thread's
// SynchronizationContext, so an `await` on the main thread comes back to it, as on Android.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Xamarin.Forms.Platform.Android.StandIn
{
    public sealed class MainLoop : SynchronizationContext
    {
        sealed class Timer
        {
            public DateTime Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
        }

        static readonly TimeSpan IdleEvery = TimeSpan.FromMilliseconds(150);
        readonly object gate = new object();
        readonly Queue<Action> queue = new Queue<Action>();
        readonly List<Timer> timers = new List<Timer>();
        Thread thread;
        volatile bool stopped;

        public Action Idle { get; set; }
        public bool IsStopped => stopped;
        public bool IsMainThread => Thread.CurrentThread == thread;

        public void Post(Action action)
        {
            lock (gate)
            {
                if (stopped) return;
                queue.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        /// <summary>Runs the action on the main thread and returns after it ran (or the loop stopped).</summary>
        public void Invoke(Action action)
        {
            if (IsMainThread) { action(); return; }
            using var done = new ManualResetEventSlim();
            Post(() => { try { action(); } finally { done.Set(); } });
            while (!done.Wait(100) && !stopped) { }
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (gate)
            {
                timers.Add(new Timer { Due = DateTime.UtcNow + interval, Interval = interval, Callback = callback });
                Monitor.PulseAll(gate);
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                stopped = true;
                queue.Clear();
                timers.Clear();
                Monitor.PulseAll(gate);
            }
        }

        public void Run()
        {
            thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
            bool dirty = true;
            DateTime lastIdle = DateTime.MinValue;
            while (true)
            {
                Action work = null;
                lock (gate)
                {
                    if (stopped) break;
                    DateTime now = DateTime.UtcNow;
                    Timer due = timers.Where(t => t.Due <= now).OrderBy(t => t.Due).FirstOrDefault();
                    if (queue.Count > 0)
                        work = queue.Dequeue();
                    else if (due != null)
                    {
                        timers.Remove(due);
                        work = () => { if (due.Callback()) StartTimer(due.Interval, due.Callback); };
                    }
                    else if (!dirty && now - lastIdle < IdleEvery)
                    {
                        TimeSpan wait = IdleEvery - (now - lastIdle);
                        if (timers.Count > 0) wait = TimeSpan.FromTicks(Math.Min(wait.Ticks, (timers.Min(t => t.Due) - now).Ticks));
                        Monitor.Wait(gate, wait < TimeSpan.Zero ? TimeSpan.Zero : wait);
                        continue;
                    }
                }
                if (work != null)
                {
                    Guard(work);
                    dirty = true;
                }
                else
                {
                    dirty = false;
                    lastIdle = DateTime.UtcNow;
                    if (Idle != null) Guard(Idle);
                }
            }
        }

        static void Guard(Action action)
        {
            // In this stub an exception from queued work is printed and the loop carries on,
            // unlike Android, where an exception left unhandled on the main thread ends the app.
            try { action(); }
            catch (Exception e)
            {
                Emulator.Print($"crash: {e.GetType().Name}: {e.Message}");
                Console.Error.WriteLine(e);
            }
        }
    }
}
