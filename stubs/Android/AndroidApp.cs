// Stand-in for Android.App of Mono.Android: activities and their lifecycle, started by the host
// (Xamarin.Forms.Platform.Android.StandIn.Emulator) on the main loop.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Xamarin.Forms.Platform.Android.StandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1,
    }

    public class Activity : ContextWrapper
    {
        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public virtual void OnBackPressed() => Finish();

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            Emulator.Finished(this);
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            // In this stub the request is only printed, unlike Android, where an activity is
            // started and its result later comes back through OnActivityResult.
            Emulator.Print($"start activity for result: {intent.Action ?? intent.Component?.Name} ({requestCode})");
        }

        internal void Create(Bundle bundle) => OnCreate(bundle);
        internal void Resume() => OnResume();
        internal void Pause() => OnPause();
        internal void DeliverResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public class Application : ContextWrapper
    {
        static Application instance;

        public static Context Context => instance ??= new Application();

        internal static void Reset() => instance = null;
    }
}
