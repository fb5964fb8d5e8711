/*
 * Appends timestamped lines of the form "time: name ==> value" to a log file in the shared folder,
 * whose path is resolved once through the dependency service when the class is first used. Writes
 * are serialized on one static lock and report any exception by returning false instead of
 * throwing.
 */
using System;
using System.IO;
using Xamarin.Forms;

namespace pribeRo
{
    public class Logger
    {
        static string url = Xamarin.Forms.DependencyService.Get<IFileHelper>().GetSharedFilePath("Log_sytatra_TEMP.txt");
        /// <summary>
        /// Public, so other code can take the same lock to keep its own access to this file from
        /// interleaving with log writes.
        /// </summary>
        public static object _lock = new object();

        public Logger()
        { }

        public static bool WriteTofile(string name, string value)
        {
            lock (_lock)
            {
                try
                {
                    using (System.IO.StreamWriter sw = System.IO.File.AppendText(url))
                    {
                        sw.WriteLine(string.Format("{0}: {1} ==> {2}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), name, value));
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
