// Stand-in for Android.OS and Android.Runtime of Mono.Android: the bundle, the vibrator (prints
// `vibrate`) and the resource id hook the generated Resource class calls.
using Xamarin.Forms.Platform.Android.StandIn;

namespace Android.OS
{
    public class Bundle
    {
    }

    public abstract class Vibrator : Java.Lang.Object
    {
        public abstract void Vibrate(VibrationEffect vibe);
    }

    class PhoneVibrator : Vibrator
    {
        public override void Vibrate(VibrationEffect vibe) => Emulator.Print("vibrate");
    }

    public class VibrationEffect
    {
        public const int DefaultAmplitude = -1;

        VibrationEffect(long milliseconds, int amplitude) { Milliseconds = milliseconds; Amplitude = amplitude; }

        public long Milliseconds { get; }
        public int Amplitude { get; }

        public static VibrationEffect CreateOneShot(long milliseconds, int amplitude) => new VibrationEffect(milliseconds, amplitude);
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}
