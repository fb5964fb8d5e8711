// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: LoadApplication puts the app on the
// text screen (StandIn.Screen), which is the platform; the lifecycle sends Start, Sleep and Resume, and
// the back button goes to the page on top first.
using System;
using Android.OS;
using Xamarin.Forms.Platform.Android.StandIn;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool started;

        protected override void OnCreate(Bundle savedInstanceState) => base.OnCreate(savedInstanceState);

        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Application.Current = application;
            Emulator.Screen.Load(application);
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (application == null) return;
            if (started) application.SendResume();
            else application.SendStart();
            started = true;
            Emulator.Screen.Resume();
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (application == null) return;
            Emulator.Screen.Sleep();
            application.SendSleep();
        }

        public override void OnBackPressed()
        {
            if (Emulator.Screen.SendBackButtonPressed()) return;
            base.OnBackPressed();
        }
    }
}
