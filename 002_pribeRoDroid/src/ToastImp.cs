/*
 * Shows a message as a short or long Android toast, registered as the IToast dependency so that
 * shared code can reach it through DependencyService.
 */
using Android.App;
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(pribeRo.Droid.ToastImp))]
namespace pribeRo.Droid
{
    class ToastImp : IToast
    {
        public void LongAlert(string message)
        {
            Toast.MakeText(Application.Context, message, ToastLength.Long).Show();
        }

        public void ShortAlert(string message)
        {
            Toast.MakeText(Application.Context, message, ToastLength.Short).Show();
        }
    }
}
