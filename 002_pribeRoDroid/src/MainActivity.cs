/*
 * Hosts the Xamarin.Forms app in an Android activity. OnCreate starts Forms and loads App, and
 * OnActivityResult turns the result of an image pick into the stream awaited through
 * PickImageTaskCompletionSource. OnBackPressed lets the page on top replace the back button. The
 * completion source has to be in place before a pick is started with request code PickImageId,
 * because a result that arrives while it is null is dropped.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace pribeRo.Droid
{
    [Activity(Label = "pribeRo", Theme = "@style/MainTheme", MainLauncher = false, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity
    {
        public static readonly int PickImageId = 1000;

        /// <summary>
        /// Set by PicturePickerImplementation before the picker starts; OnActivityResult completes it.
        /// </summary>
        public TaskCompletionSource<Stream> PickImageTaskCompletionSource { set; get; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Forms.Init has to run before new App(), so that Forms services exist when the
            // application builds its pages.
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == PickImageId)
            {
                // A cancelled pick completes the task with null, which IPicturePicker allows.
                if ((resultCode == Result.Ok) && (data != null))
                {
                    // SetResult throws if the same completion source is completed twice, so each
                    // pick needs a fresh one.
                    PickImageTaskCompletionSource?.SetResult(ContentResolver.OpenInputStream(data.Data));
                }
                else
                {
                    PickImageTaskCompletionSource?.SetResult(null);
                }
            }
        }

        public override void OnBackPressed()
        {
            // The page on top is the top modal, else the current page of the navigation page.
            var mainPage = global::Xamarin.Forms.Application.Current?.MainPage;
            // With no modal open, LastOrDefault gives null and the main page itself is used.
            var top = mainPage?.Navigation.ModalStack.LastOrDefault() ?? mainPage;
            if (top is global::Xamarin.Forms.NavigationPage navigationPage)
            {
                top = navigationPage.CurrentPage;
            }

            // The press is taken only by a BackButtonContentPage whose override is on and whose
            // action is set; every other case falls through to the default back handling.
            if (top is BackButtonContentPage page && page.EnableBackButtonOverride && page.CustomBackButtonAction != null)
            {
                page.CustomBackButtonAction.Invoke();
                return;
            }

            base.OnBackPressed();
        }
    }
}
