using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using System.Threading.Tasks;

namespace pribeRo.Droid
{

    [Activity(Theme = "@style/MainTheme.Splash", MainLauncher = true, NoHistory = true, LaunchMode = LaunchMode.SingleTop)]
    public class SplashActivity : Activity
    {
        bool startupQueued;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // OnResume runs again each time the activity returns to the foreground, so only the
            // first resume starts the delayed launch of the main screen.
            if (startupQueued) return;
            startupQueued = true;
            new Task(() => { SimulateStartup(); }).Start();
        }
        async void SimulateStartup()
        {
            // The splash stays up for 2000 ms before the main screen opens.
            await Task.Delay(2000);
            // The application context is used because this runs after the delay on a worker
            // thread, not inside the activity's own callback.
            StartActivity(new Intent(Android.App.Application.Context, typeof(MainActivity)));
        }
    }


}
