// Stand-in for the phone: `dotnet run --project stubs/AndroidHost` starts the app and reads typed
// commands from standard input (a terminal or a file) until `quit`, the end of input or the app's end.
using System;

namespace AndroidHost
{
    static class Program
    {
        static void Main()
        {
            // Standard output is the text screen; what the app itself writes to the console goes to standard error.
            var screen = Console.Out;
            Console.SetOut(Console.Error);
            Phone phone = Phone.Start(Environment.GetEnvironmentVariable("ANDROID_DATA") ?? "android-data", screen);
            string line;
            while (phone.IsRunning && (line = Console.ReadLine()) != null)
                phone.Send(line);
            phone.Stop();
            // The app's own worker threads would keep the process alive.
            Environment.Exit(0);
        }
    }
}
