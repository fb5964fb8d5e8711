// Stand-in for the devices, the relay server and the REST logger of the pribeRo app.
// dotnet run --project stubs/Controller [--relay-port 15000] [--http-port 18080] [--devices DIR]
//                                       [--callback-port 32345] [--lan SERIAL=PORT]...
// Prints "ready" when listening, then reads typed commands from stdin (temp, input, bump, down, up, quit).
using System;
using System.Collections.Generic;
using System.IO;

namespace Controller
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int relay = 15000, http = 18080, callback = 32345;
            string folder = Path.Combine(AppContext.BaseDirectory, "devices");
            var lan = new Dictionary<int, int>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--relay-port": relay = int.Parse(v); break;
                    case "--http-port": http = int.Parse(v); break;
                    case "--callback-port": callback = int.Parse(v); break;
                    case "--devices": folder = v; break;
                    case "--lan": var kv = v.Split('='); lan[int.Parse(kv[0])] = int.Parse(kv[1]); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            if (!Directory.Exists(folder) && Directory.Exists("devices")) folder = "devices";

            var gate = new object();
            using (var sim = new Simulator(relay, http, folder, lan, callback))
            {
                sim.Log += line => { lock (gate) Console.WriteLine(line); };
                sim.Start();
                lock (gate) Console.WriteLine("ready");
                string input;
                while ((input = Console.ReadLine()) != null)
                {
                    string answer = sim.Command(input);
                    if (answer.Length > 0) lock (gate) Console.WriteLine(answer);
                    if (answer == "bye") break;
                }
                // stdin closed without quit (e.g. started in the background): keep serving
                if (input == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }
    }
}
