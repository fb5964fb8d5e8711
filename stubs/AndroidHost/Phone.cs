// Stand-in for the phone (the Android launcher and the user): starts the head's
// [Activity(MainLauncher = true)] on the stand-in platform and passes it typed commands (shared/DESIGN.md).
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Android.App;
using Xamarin.Forms.Platform.Android.StandIn;

namespace AndroidHost
{
    public sealed class Phone
    {
        int mark;

        Phone() { }

        /// <summary>The text screen's lines printed so far.</summary>
        public IReadOnlyList<string> Lines => Emulator.Lines;

        /// <summary>False once the app finished or the phone was stopped.</summary>
        public bool IsRunning => Emulator.IsRunning;

        /// <summary>Starts the app with its files in dataDir (ANDROID_DATA): the main loop runs on a thread of
        /// its own and the launcher activity is started on it. A phone already running is stopped first.</summary>
        public static Phone Start(string dataDir, TextWriter output)
        {
            Environment.SetEnvironmentVariable("ANDROID_DATA", dataDir);
            Emulator.Start(Launcher(), output);
            return new Phone();
        }

        /// <summary>Runs one typed command on the main loop and returns when it is done.</summary>
        public void Send(string command) => Emulator.Execute(command);

        /// <summary>Forgets the lines printed so far for WaitFor.</summary>
        public void Mark() => mark = Emulator.Lines.Count;

        /// <summary>True once a line containing the text was printed after the last Mark().</summary>
        public bool WaitFor(string text, TimeSpan timeout) => Emulator.WaitForLine(text, mark, timeout) >= 0;

        public void Stop() => Emulator.Stop();

        static Type Launcher() => typeof(pribeRo.Droid.MainActivity).Assembly.GetTypes()
            .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
    }
}
