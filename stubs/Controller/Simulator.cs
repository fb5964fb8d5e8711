// Stand-in for the devices, the relay server and the REST logger of the pribeRo app.
// Simulator: the relay server (F1 frames, PROTOCOL.md §2.1), each device's LAN port with the handshake
// and the call-back link to the phone (§2.2), the typed commands, and (RestLogger.cs) the HTTP side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Controller
{
    public partial class Simulator : IDisposable
    {
        /// <summary>
        /// Loads one simulated device per XML file in the devices folder, then, once Start runs,
        /// listens on loopback for relay, HTTP and per-device LAN connections until Stop closes
        /// every listener, link and timer. Relay and call-back links carry frames made of a
        /// two-byte big-endian length, a four-byte serial, a tag character and a UTF-8 payload;
        /// each 'S' request is passed to the device's Handle, answered with an 'A' frame, and any
        /// pushes it produces go through Broadcast to the relay links logged in to that serial and
        /// to that device's call-back links. A LAN connection waits for the fixed handshake bytes,
        /// writes the fixed reply, and then dials the peer's call-back port, skipping it when a
        /// link to that peer is already open or being opened. The "down" command stops the LAN
        /// listener, closes the call-back links and remembers their peers; "up" dials those peers
        /// again and reopens the listener. All shared lists are guarded by _sync, and each link's
        /// writes are guarded by its own WriteLock.
        /// </summary>
        static readonly byte[] Handshake = { 0x02, 0xFF, 0x01, 0xAA, 0x54, 0x03 };
        static readonly byte[] HandshakeReply = { 0x02, 0x00, 0x01, 0x59, 0x58, 0x03 };

        /// <summary>One TCP link carrying F1 frames: an app connection to the relay, or a device's call-back link.</summary>
        class Link
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public readonly object WriteLock = new object();
            public readonly HashSet<int> LoggedIn = new HashSet<int>();   // relay: serials logged in on this link
            public SimDevice Device;                                       // call-back: its device
            public IPAddress Peer;                                         // call-back: the phone's address
            public void Close() { try { Tcp.Close(); } catch { } }
        }

        readonly Dictionary<int, SimDevice> _devices = new Dictionary<int, SimDevice>();
        readonly Dictionary<int, TcpListener> _lan = new Dictionary<int, TcpListener>();
        readonly List<Link> _relayLinks = new List<Link>();
        readonly List<Link> _callbacks = new List<Link>();
        readonly List<TcpClient> _lanConns = new List<TcpClient>();      // connection 1 of each handshake
        readonly HashSet<string> _connecting = new HashSet<string>();    // "serial/peer" call-backs being opened
        readonly List<KeyValuePair<int, IPAddress>> _cutPeers = new List<KeyValuePair<int, IPAddress>>();   // call-backs closed by "down"
        readonly object _sync = new object();
        TcpListener _relay, _http;
        Timer _loggerTick;
        volatile bool _stopped;
        int _relayPort, _httpPort;

        public int RelayPort => _relayPort;
        public int HttpPort => _httpPort;
        public int CallbackPort { get; }
        public string DevicesFolder { get; }
        public IReadOnlyCollection<SimDevice> Devices => _devices.Values;
        public SimDevice Device(int serial) => _devices.TryGetValue(serial, out var d) ? d : null;
        public int LanPort(int serial) => Device(serial)?.LanPort ?? 0;

        /// <summary>Every line the simulator reports (requests, answers, pushes, links, commands).</summary>
        public event Action<string> Log;
        /// <summary>Every request a device received (serial, payload), through the relay or the LAN.</summary>
        public event Action<int, string> RequestReceived;

        public Simulator(int relayPort = 15000, int httpPort = 18080, string devicesFolder = "devices",
                         IDictionary<int, int> lanPorts = null, int callbackPort = 32345)
        {
            _relayPort = relayPort; _httpPort = httpPort; CallbackPort = callbackPort; DevicesFolder = devicesFolder;
            foreach (string f in Directory.GetFiles(devicesFolder, "*.xml").OrderBy(f => f))
            {
                var d = new SimDevice(f);
                if (lanPorts != null && lanPorts.TryGetValue(d.Serial, out int p)) d.LanPort = p;
                d.Push += (dev, msg) => Broadcast(dev, msg);
                _devices[d.Serial] = d;
            }
        }

        /// <summary>Opens every listener (ports 0 get free ones) and returns when they listen.</summary>
        public void Start()
        {
            _relay = Listen(_relayPort, out _relayPort);
            _http = Listen(_httpPort, out _httpPort);
            foreach (var d in _devices.Values)
            {
                var l = Listen(d.LanPort, out int p);
                d.LanPort = p;
                _lan[d.Serial] = l;
                _ = AcceptLoop(l, c => LanConnection(d, c));
            }
            _ = AcceptLoop(_relay, RelayConnection);
            _ = AcceptLoop(_http, HttpConnection);
            _loggerTick = new Timer(_ => { foreach (var d in _devices.Values) d.RecordAll(); }, null, 300000, 300000);
            Say("relay on " + _relayPort + ", http on " + _httpPort + ", " +
                string.Join(", ", _devices.Values.Select(d => d.Serial + " \"" + d.Name + "\" lan " + d.LanPort)));
        }

        public void Stop()
        {
            if (_stopped) return;
            _stopped = true;
            _loggerTick?.Dispose();
            try { _relay?.Stop(); } catch { }
            try { _http?.Stop(); } catch { }
            foreach (var l in _lan.Values) try { l.Stop(); } catch { }
            lock (_sync)
            {
                foreach (var l in _relayLinks.Concat(_callbacks)) l.Close();
                foreach (var c in _lanConns) try { c.Close(); } catch { }
                _relayLinks.Clear(); _callbacks.Clear(); _lanConns.Clear();
            }
            foreach (var d in _devices.Values) d.StopTimers();
        }

        public void Dispose() => Stop();

        /// <summary>One typed command; returns the line to print.</summary>
        public string Command(string line)
        {
            string[] a = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            string cmd = a[0].ToLowerInvariant();
            if (cmd == "quit") return "bye";
            if (cmd == "help") return "commands: temp <serial> <id> <value> | input <serial> <id> <0|1> | bump <serial> | down <serial> | up <serial> | status <serial> | quit";
            if (!new[] { "temp", "input", "bump", "down", "up", "status" }.Contains(cmd)) return "error: unknown command " + cmd + " (try help)";
            SimDevice d = a.Length > 1 && int.TryParse(a[1], out int s) ? Device(s) : null;
            if (d == null) return "error: unknown or missing serial (" + line + ")";
            try
            {
                switch (cmd)
                {
                    case "temp":
                        d.SetTemp(int.Parse(a[2]), SimDevice.ParseD(a[3]));
                        return d.Serial + " temp " + a[2] + " = " + SimDevice.F(d.Temp(int.Parse(a[2])));
                    case "input":
                        int st = int.Parse(a[3]) != 0 ? 1 : 0;
                        d.SetInput(int.Parse(a[2]), st);
                        return d.Serial + " input " + a[2] + " = " + st;
                    case "bump":
                        return d.Serial + " baza version " + d.Bump();
                    case "down":
                        SetDown(d, true);
                        return d.Serial + " down";
                    case "up":
                        SetDown(d, false);
                        return d.Serial + " up";
                    case "status":
                        return d.Serial + " " + d.Status();
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                return "error: " + line;
            }
            return "error: unknown command " + cmd;
        }

        void SetDown(SimDevice d, bool down)
        {
            bool wasDown = d.Down;
            d.Down = down;
            if (!down)
            {
                // back up: dial again the phones whose call-back links "down" cut (the phone waits for that, §2.2 step 8)
                List<IPAddress> peers;
                lock (_sync) { peers = _cutPeers.Where(p => p.Key == d.Serial).Select(p => p.Value).Distinct().ToList(); _cutPeers.RemoveAll(p => p.Key == d.Serial); }
                foreach (var p in peers) _ = Callback(d, p);
                if (wasDown && !_stopped)
                {
                    var l = Listen(d.LanPort, out _);                      // its LAN port answers again
                    lock (_sync) _lan[d.Serial] = l;
                    _ = AcceptLoop(l, c => LanConnection(d, c));
                }
                return;
            }
            lock (_sync)
            {
                try { _lan[d.Serial].Stop(); } catch { }                   // unreachable: its LAN port refuses connections
                foreach (var l in _callbacks.Where(l => l.Device == d).ToList()) { _cutPeers.Add(new KeyValuePair<int, IPAddress>(d.Serial, l.Peer)); l.Close(); }
                foreach (var c in _lanConns.Where(c => (c.Client?.LocalEndPoint as IPEndPoint)?.Port == d.LanPort).ToList()) try { c.Close(); } catch { }
            }
        }

        // ------------------------------------------------------------------ relay (§2.1)
        async Task RelayConnection(TcpClient c)
        {
            var link = new Link { Tcp = c, Stream = c.GetStream() };
            lock (_sync) _relayLinks.Add(link);
            Say("relay: app connected from " + c.Client.RemoteEndPoint);
            try
            {
                while (true)
                {
                    var f = await ReadFrame(link.Stream);
                    if (f == null) break;
                    (int serial, char tag, string payload) = f.Value;
                    if (tag != 'S') continue;                               // the app sends no answers here
                    if (payload.Length == 0) { Send(link, serial, 'A', ""); continue; }   // keep-alive
                    if (!_devices.TryGetValue(serial, out var d)) { Say(serial + " <- " + Short(payload) + "   (unknown serial, no answer)"); continue; }
                    if (d.Down) { Say(serial + " <- " + Short(payload) + "   (down, no answer)"); continue; }
                    var pushes = new List<string>();
                    string answer = Request(d, payload, pushes, "");
                    if (payload.StartsWith("L") && answer == "Y") lock (_sync) link.LoggedIn.Add(serial);
                    Send(link, serial, 'A', answer);
                    foreach (var p in pushes) Broadcast(d, p);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            lock (_sync) _relayLinks.Remove(link);
            link.Close();
            if (!_stopped) Say("relay: app disconnected");
        }

        string Request(SimDevice d, string payload, List<string> pushes, string via)
        {
            Say(d.Serial + " <- " + Short(payload) + via);
            RequestReceived?.Invoke(d.Serial, payload);
            string answer = d.Handle(payload, pushes);
            Say(d.Serial + " -> " + Short(answer) + via);
            return answer;
        }

        /// <summary>A device push ('S') to the logged-in relay links of its serial and its call-back links.</summary>
        void Broadcast(SimDevice d, string msg)
        {
            if (d.Down || _stopped) return;
            List<Link> targets;
            lock (_sync) targets = _relayLinks.Where(l => l.LoggedIn.Contains(d.Serial)).Concat(_callbacks.Where(l => l.Device == d)).ToList();
            Say(d.Serial + " => " + msg + " (" + targets.Count + " link" + (targets.Count == 1 ? "" : "s") + ")");
            foreach (var l in targets) Send(l, d.Serial, 'S', msg);
        }

        // ------------------------------------------------------------------ LAN (§2.2)
        async Task LanConnection(SimDevice d, TcpClient c)
        {
            if (d.Down) { c.Close(); return; }
            lock (_sync) _lanConns.Add(c);
            var peer = ((IPEndPoint)c.Client.RemoteEndPoint).Address;
            var stream = c.GetStream();
            var buf = new List<byte>();
            var chunk = new byte[1024];
            try
            {
                while (!d.Down)
                {
                    int n = await stream.ReadAsync(chunk, 0, chunk.Length);
                    if (n <= 0) break;
                    buf.AddRange(chunk.Take(n));
                    int at;
                    while ((at = IndexOf(buf, Handshake)) >= 0)
                    {
                        buf.RemoveRange(0, at + Handshake.Length);
                        stream.Write(HandshakeReply, 0, HandshakeReply.Length);  // one write
                        Say(d.Serial + " lan: handshake from " + peer);
                        _ = Callback(d, peer);
                    }
                    if (buf.Count > Handshake.Length) buf.RemoveRange(0, buf.Count - Handshake.Length + 1);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            lock (_sync) _lanConns.Remove(c);
            c.Close();
        }

        /// <summary>Connection 2: the device dials the phone's call-back port, unless a link to that peer is alive.</summary>
        async Task Callback(SimDevice d, IPAddress peer)
        {
            string key = d.Serial + "/" + peer;
            lock (_sync)
            {
                if (_callbacks.Any(l => l.Device == d && l.Peer.Equals(peer)) || !_connecting.Add(key)) return;
            }
            Link link = null;
            try
            {
                var tcp = new TcpClient(peer.AddressFamily);
                var connect = tcp.ConnectAsync(peer, CallbackPort);
                if (await Task.WhenAny(connect, Task.Delay(5000)) != connect || connect.IsFaulted)
                {
                    tcp.Close();
                    Say(d.Serial + " lan: call-back to " + peer + ":" + CallbackPort + " failed");
                    return;
                }
                link = new Link { Tcp = tcp, Stream = tcp.GetStream(), Device = d, Peer = peer };
                lock (_sync) _callbacks.Add(link);
            }
            finally { lock (_sync) _connecting.Remove(key); }
            Say(d.Serial + " lan: call-back to " + peer + ":" + CallbackPort + " open");
            try
            {
                Send(link, d.Serial, 'S', "");                            // keep-alive first: the phone learns the serial
                while (!d.Down)
                {
                    var f = await ReadFrame(link.Stream);
                    if (f == null) break;
                    (int serial, char tag, string payload) = f.Value;
                    if (tag != 'S') continue;                               // the phone's acks of our pushes
                    if (payload.Length == 0) { Send(link, d.Serial, 'A', ""); continue; }
                    var pushes = new List<string>();
                    string answer = Request(d, payload, pushes, "   [lan]");
                    Send(link, d.Serial, 'A', answer);
                    foreach (var p in pushes) Broadcast(d, p);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            lock (_sync) _callbacks.Remove(link);
            link.Close();
            if (!_stopped) Say(d.Serial + " lan: call-back to " + peer + " closed");
        }

        // ------------------------------------------------------------------ frames (§1.1)
        static async Task<(int, char, string)?> ReadFrame(NetworkStream s)
        {
            while (true)
            {
                byte[] head = await ReadExactly(s, 2);
                if (head == null) return null;
                int len = head[0] << 8 | head[1];
                byte[] body = await ReadExactly(s, len);
                if (body == null) return null;
                if (len < 5) continue;                                      // never valid; skip it
                int serial = body[0] << 24 | body[1] << 16 | body[2] << 8 | body[3];
                return (serial, (char)body[4], Encoding.UTF8.GetString(body, 5, len - 5));
            }
        }

        static async Task<byte[]> ReadExactly(NetworkStream s, int n)
        {
            var b = new byte[n];
            for (int got = 0; got < n;)
            {
                int r = await s.ReadAsync(b, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return b;
        }

        void Send(Link l, int serial, char tag, string payload)
        {
            byte[] p = Encoding.UTF8.GetBytes(payload);
            var f = new byte[p.Length + 7];
            f[0] = (byte)((p.Length + 5) >> 8); f[1] = (byte)(p.Length + 5);
            f[2] = (byte)(serial >> 24); f[3] = (byte)(serial >> 16); f[4] = (byte)(serial >> 8); f[5] = (byte)serial;
            f[6] = (byte)tag;
            Array.Copy(p, 0, f, 7, p.Length);
            try { lock (l.WriteLock) l.Stream.Write(f, 0, f.Length); }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { l.Close(); }
        }

        // ------------------------------------------------------------------ helpers
        static TcpListener Listen(int port, out int actual)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            actual = ((IPEndPoint)l.LocalEndpoint).Port;
            return l;
        }

        async Task AcceptLoop(TcpListener l, Func<TcpClient, Task> serve)
        {
            while (!_stopped)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(); }
                catch (InvalidOperationException) { return; }             // this listener was stopped
                catch (Exception) { if (_stopped) return; continue; }
                c.NoDelay = true;
                _ = Task.Run(async () => { try { await serve(c); } catch (Exception e) { Say("error: " + e.Message); try { c.Close(); } catch { } } });
            }
        }

        static int IndexOf(List<byte> buf, byte[] pat)
        {
            for (int i = 0; i + pat.Length <= buf.Count; i++)
            {
                int k = 0;
                while (k < pat.Length && buf[i + k] == pat[k]) k++;
                if (k == pat.Length) return i;
            }
            return -1;
        }

        static string Short(string s) => s.Length <= 160 ? s : s.Substring(0, 150) + "... (" + s.Length + " chars)";

        void Say(string line) => Log?.Invoke(line);
    }
}
