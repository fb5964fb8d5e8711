using System.IO;
using Android.App;

[assembly: Xamarin.Forms.Dependency(typeof(pribeRo.Droid.FileHelper))]
namespace pribeRo.Droid
{
    class FileHelper : IFileHelper
    {
        /// <summary>
        /// The app's private files folder, e.g. for the database.
        /// </summary>
        public string GetLocalFilePath(string filename)
        {
            return Path.Combine(Application.Context.FilesDir.AbsolutePath, filename);
        }

        public string GetSharedFilePath(string filename)
        {
            return Path.Combine(GetSharedPath(), filename);
        }

        /// <summary>
        /// The app's external files folder, where the log is kept.
        /// </summary>
        public string GetSharedPath()
        {
            return Application.Context.GetExternalFilesDir(null).AbsolutePath;
        }
    }
}
