// Stand-in for Android.Content, Android.Content.PM and Android.Net of Mono.Android: contexts, intents and
// the content resolver, as far as the head uses them. The app's files live in $ANDROID_DATA.
using System;
using System.IO;
using Xamarin.Forms.Platform.Android.StandIn;

namespace Android.Content
{
    public abstract class Context
    {
        public const string VibratorService = "vibrator";

        public abstract Java.Lang.Object GetSystemService(string name);
        public abstract void StartActivity(Intent intent);
        public abstract Java.IO.File FilesDir { get; }
        public abstract Java.IO.File GetExternalFilesDir(string type);
        public abstract ContentResolver ContentResolver { get; }
    }

    public class ContextWrapper : Context
    {
        readonly MainLoop loop = Emulator.Loop;

        public override Java.Lang.Object GetSystemService(string name) =>
            name == VibratorService ? new Android.OS.PhoneVibrator() : null;

        public override void StartActivity(Intent intent) => Emulator.StartActivity(intent, loop);

        public override Java.IO.File FilesDir => new Java.IO.File(Emulator.DataDir);

        public override Java.IO.File GetExternalFilesDir(string type) =>
            new Java.IO.File(type == null ? Emulator.DataDir : Directory.CreateDirectory(Path.Combine(Emulator.DataDir, type)).FullName);

        public override ContentResolver ContentResolver { get; } = new ContentResolver();
    }

    public class ContentResolver
    {
        /// <summary>
        /// In this stub the Uri's path is read straight from the file system, whereas Android
        /// resolves content URIs through their provider.
        /// </summary>
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);
    }

    public class Intent
    {
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";

        public Intent() { }
        public Intent(Context packageContext, Type type) { Component = type; }

        public Type Component { get; }
        public string Action { get; private set; }
        public string Type { get; private set; }
        public Android.Net.Uri Data { get; set; }

        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetAction(string action) { Action = action; return this; }

        /// <summary>
        /// In this stub the target itself is returned, unlike Android, which wraps it in a new
        /// chooser intent.
        /// </summary>
        public static Intent CreateChooser(Intent target, string title) => target;
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }
}

namespace Android.Net
{
    public class Uri
    {
        Uri(string text) { this.text = text; }

        readonly string text;

        public string Path => text.StartsWith("file://", StringComparison.Ordinal) ? text.Substring(7) : text;

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => text;
    }
}
