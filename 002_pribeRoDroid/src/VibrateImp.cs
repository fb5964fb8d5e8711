/*
 * Registers an Android implementation of IVibrate with the Xamarin.Forms dependency service, and
 * each Vibrate call fires one short vibration.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using pribeRo;

[assembly: Xamarin.Forms.Dependency(typeof(pribeRo.Droid.VibrateImp))]
namespace pribeRo.Droid
{
    class VibrateImp : IVibrate
    {


        public void Vibrate()
        {
            // The vibration request runs on a pool thread and is not awaited, so Vibrate returns
            // at once.
            Task.Factory.StartNew(() =>
            {
                Vibrator vibrator = (Vibrator)Application.Context.GetSystemService(Context.VibratorService);
                // A single 50 ms pulse at the device's default amplitude.
                vibrator.Vibrate(VibrationEffect.CreateOneShot(50, VibrationEffect.DefaultAmplitude));
            });
        }

    }
}
