// Stand-in for the phone around the app: the output (the text screen's lines), the activity stack and
// the main loop thread. The host (stubs/AndroidHost) starts it with the launcher activity and feeds it
// the typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using OneSignalSDK.Xamarin;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android.StandIn
{
    public static class Emulator
    {
        static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);
        static readonly object gate = new object();
        static readonly List<string> lines = new List<string>();
        static readonly List<Activity> activities = new List<Activity>();
        static TextWriter output = TextWriter.Null;
        static Thread thread;
        static int waitFrom;

        public static MainLoop Loop { get; private set; }
        public static Screen Screen { get; private set; }
        public static string DataDir { get; private set; }
        public static IReadOnlyList<string> Lines { get { lock (gate) return lines.ToArray(); } }
        public static Activity TopActivity => activities.LastOrDefault();
        public static bool IsRunning => Loop != null && !Loop.IsStopped;

        public static void Print(string line)
        {
            lock (gate)
            {
                lines.Add(line);
                output.WriteLine(line);
                output.Flush();
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Starts a fresh phone: static state reset, files in $ANDROID_DATA (default ./android-data),
        /// a main loop on a thread of its own, and the launcher activity started on it.</summary>
        public static void Start(Type launcher, TextWriter writer)
        {
            Stop();
            lock (gate)
            {
                lines.Clear();
                waitFrom = 0;
                output = writer ?? TextWriter.Null;
            }
            Forms.Reset();
            global::Android.App.Application.Reset();
            Ticker.SetDefault(null);
            Application.Current = null;
            OneSignal.Reset();
            string dir = Environment.GetEnvironmentVariable("ANDROID_DATA");
            DataDir = Directory.CreateDirectory(string.IsNullOrEmpty(dir) ? "android-data" : dir).FullName;
            Loop = new MainLoop();
            Screen = new Screen(Loop);
            thread = new Thread(Loop.Run) { IsBackground = true, Name = "main" };
            thread.Start();
            StartActivity(new Intent(global::Android.App.Application.Context, launcher), Loop);
        }

        /// <summary>Ends the main loop (the activities are dropped, the app's own threads are not touched).</summary>
        public static void Stop()
        {
            if (Loop == null) return;
            Loop.Stop();
            if (thread != Thread.CurrentThread) thread?.Join(TimeSpan.FromSeconds(5));
            Screen.Unload();
            activities.Clear();
        }

        /// <summary>Creates and starts the intent's activity on the main loop (OnCreate, OnResume); the one
        /// below is paused, and finished if it has NoHistory.</summary>
        public static void StartActivity(Intent intent, MainLoop loop) => loop.Post(() =>
        {
            Activity previous = TopActivity;
            previous?.Pause();
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activities.Add(activity);
            activity.Create(null);
            activity.Resume();
            if (previous != null && previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                previous.Finish();
        });

        /// <summary>What another activity (a picker) hands back: the top activity's OnActivityResult, on the main loop.</summary>
        public static void ActivityResult(int requestCode, Result resultCode, Intent data) =>
            Loop.Invoke(() => TopActivity?.DeliverResult(requestCode, resultCode, data));

        internal static void Finished(Activity activity)
        {
            activities.Remove(activity);
            if (activities.Count == 0) Quit();
        }

        public static void Quit()
        {
            Print("app finished");
            Loop.Stop();
        }

        /// <summary>Runs one typed command from a host thread and returns when it is done. `wait` waits here
        /// for a line printed after the one the previous wait found; a missing target is looked for again
        /// for up to 10 s before `no such: <target>` is printed.</summary>
        public static void Execute(string command)
        {
            command = command.Trim();
            if (command.Length == 0 || command.StartsWith("#", StringComparison.Ordinal)) return;
            if (command == "quit")
            {
                Loop?.Stop();
                return;
            }
            if (command.StartsWith("wait ", StringComparison.Ordinal))
            {
                string text = command.Substring(5).Trim();
                int at = WaitForLine(text, waitFrom, TimeSpan.FromSeconds(30));
                if (at < 0) Print("timeout waiting for " + text);
                else waitFrom = at + 1;
                return;
            }
            DateTime end = DateTime.UtcNow + Patience;
            while (IsRunning)
            {
                string missing = null;
                Loop.Invoke(() => missing = Commands.Run(command));
                if (missing == null) return;
                if (DateTime.UtcNow > end)
                {
                    Print("no such: " + missing);
                    return;
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>The index of the first line from `from` on that contains the text, waiting up to the
        /// timeout for it; -1 if none came (or the app ended).</summary>
        public static int WaitForLine(string text, int from, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            lock (gate)
            {
                while (true)
                {
                    for (int i = Math.Max(0, from); i < lines.Count; i++)
                        if (lines[i].Contains(text)) return i;
                    from = lines.Count;
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !IsRunning) return -1;
                    Monitor.Wait(gate, left < TimeSpan.FromMilliseconds(200) ? left : TimeSpan.FromMilliseconds(200));
                }
            }
        }
    }
}
