// Stand-in for the devices, the relay server and the REST logger of the pribeRo app.
// SimDevice: one simulated controller, loaded from devices/*.xml. It keeps the configuration document
// it answers <GET_ALL> with, the live states and the sensor readings, and answers every request of
// shared/PROTOCOL.md §3 (one answer per request; pushes are handed back to the caller).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Controller
{
    public class SimDevice
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly HashSet<string> NumericSettings = new HashSet<string> {
            "CONTRAST", "IFC", "DHCP_E", "DHCP_W", "GSM", "ICTM", "DEVID", "ROAM", "ENC_W", "PORT_S",
            "TM_S", "PORT_C", "TM_C", "TM_H", "TM_CON", "REST", "AUTH" };

        readonly object _lock = new object();
        readonly XmlDocument _doc = new XmlDocument();
        readonly XmlElement _all;                                   // the <ALL> element, changed by the requests
        readonly SortedDictionary<int, int> _outputs = new SortedDictionary<int, int>();
        readonly SortedDictionary<int, int> _inputs = new SortedDictionary<int, int>();
        readonly SortedDictionary<int, double> _temps = new SortedDictionary<int, double>();
        readonly Dictionary<int, List<KeyValuePair<DateTime, double>>> _readings = new Dictionary<int, List<KeyValuePair<DateTime, double>>>();
        readonly Dictionary<int, int> _offToken = new Dictionary<int, int>();   // output id -> generation of its pending switch-off
        readonly List<string> _requests = new List<string>();
        readonly List<Timer> _timers = new List<Timer>();

        public int Serial { get; }
        public string Pin { get; private set; }
        public int LanPort { get; internal set; }
        public bool Down { get; internal set; }
        /// <summary>Raised with a message to push (tag 'S') to the phones of this device.</summary>
        public event Action<SimDevice, string> Push;

        public SimDevice(string file)
        {
            _doc.PreserveWhitespace = false;
            _doc.Load(file);
            XmlElement root = _doc.DocumentElement;
            Pin = Child(root, "PIN")?.InnerText.Trim() ?? "";
            _all = Child(root, "ALL") ?? throw new InvalidOperationException(file + ": no <ALL>");
            XmlElement settings = Child(_all, "SETTINGS");
            Serial = int.Parse(Child(settings, "DEVID").InnerText, Inv);
            LanPort = int.Parse(Child(settings, "PORT_S").InnerText, Inv);
            foreach (XmlElement o in Children(Child(_all, "OUTPUT_SETTINGS"))) _outputs[Id(o)] = 0;
            foreach (XmlElement i in Children(Child(_all, "INPUT_SETTINGS"))) _inputs[Id(i)] = 0;
            foreach (XmlElement t in Children(Child(_all, "TEMPERATURE_SETTINGS"))) _temps[Id(t)] = 20.0;
            // optional <STATE>, the STATUS shape: <TEMPS><ID>1</ID><ST>21.5</ST>...</TEMPS><O><ID/><ST/></O><I>...</I>
            XmlElement state = Child(root, "STATE");
            if (state != null)
                foreach (XmlElement n in Children(state))
                {
                    if (n.Name == "TEMPS")
                    {
                        var kids = Children(n).ToList();
                        for (int k = 0; k + 1 < kids.Count; k++)
                            if (kids[k].Name == "ID") _temps[int.Parse(kids[k].InnerText, Inv)] = ParseD(kids[k + 1].InnerText);
                    }
                    else if (n.Name == "O") _outputs[Id(n)] = int.Parse(Child(n, "ST").InnerText, Inv);
                    else if (n.Name == "I") _inputs[Id(n)] = int.Parse(Child(n, "ST").InnerText, Inv);
                }
            SeedReadings();
        }

        // ---------------------------------------------------------------- read access (tests)
        public string Name { get { lock (_lock) return Child(Child(_all, "SETTINGS"), "SIGN")?.InnerText ?? ""; } }
        public int OutputState(int id) { lock (_lock) return _outputs.TryGetValue(id, out int v) ? v : -1; }
        public int InputState(int id) { lock (_lock) return _inputs.TryGetValue(id, out int v) ? v : -1; }
        public double Temp(int id) { lock (_lock) return _temps.TryGetValue(id, out double v) ? v : double.NaN; }
        public IReadOnlyList<int> OutputIds { get { lock (_lock) return _outputs.Keys.ToList(); } }
        public IReadOnlyList<int> InputIds { get { lock (_lock) return _inputs.Keys.ToList(); } }
        public IReadOnlyList<int> TempIds { get { lock (_lock) return _temps.Keys.ToList(); } }
        public IReadOnlyList<string> Requests { get { lock (_lock) return _requests.ToList(); } }
        public int BazaVersion
        {
            get { lock (_lock) { var v = Child(Child(_all, "BAZA"), "V"); return v != null && int.TryParse(v.InnerText, out int n) ? n : -1; } }
        }
        /// <summary>The stored fields of the logic with this ID (element name -> text), or null.</summary>
        public IReadOnlyDictionary<string, string> LogicFields(int id)
        {
            lock (_lock)
            {
                XmlElement l = FindLogic(null, null, id.ToString(Inv));
                if (l == null) return null;
                var d = new Dictionary<string, string>();
                foreach (XmlElement f in Children(l)) d[f.Name] = f.InnerText;
                return d;
            }
        }
        /// <summary>The configuration element (OUTPUT_SETTINGS / INPUT_SETTINGS / TEMPERATURE_SETTINGS child) fields.</summary>
        public IReadOnlyDictionary<string, string> SlotFields(string section, int id)
        {
            lock (_lock)
            {
                XmlElement s = Children(Child(_all, section)).FirstOrDefault(e => Id(e) == id);
                return s == null ? null : Children(s).ToDictionary(f => f.Name, f => f.InnerText);
            }
        }
        public IReadOnlyList<KeyValuePair<DateTime, double>> Readings(int sensorId)
        {
            lock (_lock) return _readings.TryGetValue(sensorId, out var l) ? l.ToList() : new List<KeyValuePair<DateTime, double>>();
        }
        public string SensorName(int id)
        {
            lock (_lock) return Children(Child(_all, "TEMPERATURE_SETTINGS")).Where(e => Id(e) == id).Select(e => Child(e, "NAME")?.InnerText).FirstOrDefault() ?? "T" + id;
        }

        // ---------------------------------------------------------------- typed commands
        public void SetTemp(int id, double value)
        {
            lock (_lock) { _temps[id] = value; Record(id, DateTime.Now, value); }
        }
        public void SetInput(int id, int st)
        {
            lock (_lock) _inputs[id] = st;
            Push?.Invoke(this, "<INFO><I><ID>" + id + "</ID><ST>" + st + "</ST></I></INFO>");
        }
        public int Bump()
        {
            lock (_lock)
            {
                XmlElement baza = Child(_all, "BAZA");
                if (baza == null) { baza = _doc.CreateElement("BAZA"); _all.AppendChild(baza); }
                int v = BazaVersion;
                Set(baza, "V", (Math.Max(v, 0) + 1).ToString(Inv));
                return v + 1;
            }
        }
        /// <summary>A reading of every sensor at its current value (the periodic logger tick).</summary>
        public void RecordAll()
        {
            lock (_lock) foreach (var t in _temps) Record(t.Key, DateTime.Now, t.Value);
        }

        // ---------------------------------------------------------------- requests
        /// <summary>Answers one request payload (PROTOCOL §3.1). Pushes that follow are raised through Push after the caller sent the answer (see Handle's pushes list).</summary>
        public string Handle(string p, List<string> pushes)
        {
            lock (_lock) _requests.Add(p);
            if (p == "?" || p == "T") return Status();
            if (p.StartsWith("L") && !p.StartsWith("<")) { lock (_lock) return p.Substring(1) == Pin ? "Y" : "N"; }
            if (p == "<GET_ALL>") return GetAll();
            if (p == "<BAZA?>") { lock (_lock) return (Child(_all, "BAZA")?.OuterXml) ?? "<BAZA><OS></OS><IS></IS><V>0</V></BAZA>"; }
            if (!p.StartsWith("<")) return "Y";              // PING..., anything else
            XmlDocument x = new XmlDocument();
            try { x.LoadXml(p); } catch (XmlException) { return "Y"; }   // <EXT_DEL>, <SETTINGS_GET>, ...
            XmlElement r = x.DocumentElement;
            lock (_lock)
            {
                switch (r.Name)
                {
                    case "OUTPUT": foreach (XmlElement o in Children(r).Where(e => e.Name == "O")) Output(o, pushes); return "Y";
                    case "EXT_CMD": ExtCmd(r, pushes); return "Y";
                    case "LOGIC_GET": return LogicGet(r);
                    case "LOGIC": StoreLogic(r); return "Y";
                    case "SET": StoreSet(r); return "Y";
                    case "BAZA": Replace("BAZA", r); return "Y";
                    case "SETTINGS": StoreSettings(r); return "Y";
                    case "LOGIN": if (r.InnerText.Length > 0) Pin = r.InnerText; return "Y";
                    default: return "Y";
                }
            }
        }

        public string Status()
        {
            lock (_lock)
            {
                var s = new System.Text.StringBuilder("<STATUS><TEMPS>");
                foreach (var t in _temps) s.Append("<ID>").Append(t.Key).Append("</ID><ST>").Append(F(t.Value)).Append("</ST>");
                s.Append("</TEMPS>");
                foreach (var o in _outputs) s.Append("<O><ID>").Append(o.Key).Append("</ID><ST>").Append(o.Value).Append("</ST></O>");
                foreach (var i in _inputs) s.Append("<I><ID>").Append(i.Key).Append("</ID><ST>").Append(i.Value).Append("</ST></I>");
                return s.Append("</STATUS>").ToString();
            }
        }

        /// <summary>The §3.4 document: decimal DEVID, PORT_S = the LAN port, IP_W 127.0.0.1, BAZA last.</summary>
        public string GetAll()
        {
            lock (_lock)
            {
                var all = (XmlElement)_all.CloneNode(true);
                XmlElement st = Child(all, "SETTINGS");
                Set(st, "DEVID", Serial.ToString(Inv));
                Set(st, "PORT_S", LanPort.ToString(Inv));
                Set(st, "IP_W", "127.0.0.1");
                // type-1 logics: the app reads both IID and SIG into Signal, so a SIG after IID would
                // overwrite the input id; the device leaves SIG out of them
                foreach (XmlElement l in Children(Child(all, "LOGICS")))
                    if (Child(l, "SEL")?.InnerText == "0") { var sig = Child(l, "SIG"); if (sig != null) l.RemoveChild(sig); }
                XmlElement baza = Child(all, "BAZA");
                if (baza != null) { all.RemoveChild(baza); all.AppendChild(baza); }
                return all.OuterXml;
            }
        }

        void Output(XmlElement o, List<string> pushes)
        {
            int id = Id(o);
            if (!_outputs.ContainsKey(id)) return;
            string act = Child(o, "ACT")?.InnerText ?? "";
            string st = Child(o, "ST")?.InnerText ?? "";
            int cur = _outputs[id];
            if (act == "T")
            {
                // pulse: on, off after TM tenths of a second (the output's configured TM if none is sent)
                if (!int.TryParse(Child(o, "TM")?.InnerText, out int tm) || tm <= 0) tm = SlotTm(id);
                SwitchFor(id, Math.Max(tm, 1) * 100, pushes);
                return;
            }
            CancelOff(id);
            if (act == "P" || (act != "D" && st.Length == 0)) _outputs[id] = cur == 0 ? 1 : 0;
            else if (int.TryParse(st, out int v)) _outputs[id] = v != 0 ? 1 : 0;
            pushes.Add(Info(id));
        }

        void ExtCmd(XmlElement r, List<string> pushes)
        {
            // <EXT_CMD><ID>{logic id}</ID><CMD>START:{seconds}</CMD></EXT_CMD>: the logic's OID is the timer output
            XmlElement logic = FindLogic(null, null, Child(r, "ID")?.InnerText);
            string cmd = Child(r, "CMD")?.InnerText ?? "";
            if (logic == null || !int.TryParse(Child(logic, "OID")?.InnerText, out int oid) || !_outputs.ContainsKey(oid)) return;
            if (cmd.StartsWith("START:") && int.TryParse(cmd.Substring(6), out int sec) && sec > 0) SwitchFor(oid, sec * 1000, pushes);
            else if (cmd.StartsWith("STOP")) { CancelOff(oid); _outputs[oid] = 0; pushes.Add(Info(oid)); }
        }

        void SwitchFor(int id, int ms, List<string> pushes)
        {
            _outputs[id] = 1;
            pushes.Add(Info(id));
            int token = CancelOff(id);
            Timer t = null;
            t = new Timer(_ =>
            {
                lock (_lock)
                {
                    _timers.Remove(t); t.Dispose();
                    if (_offToken[id] != token) return;
                    _outputs[id] = 0;
                }
                Push?.Invoke(this, Info(id));
            }, null, ms, Timeout.Infinite);
            _timers.Add(t);
        }

        int CancelOff(int id) { _offToken.TryGetValue(id, out int g); return _offToken[id] = g + 1; }

        string Info(int id) => "<INFO><O><ID>" + id + "</ID><ST>" + _outputs[id] + "</ST></O></INFO>";

        int SlotTm(int id)
        {
            XmlElement s = Children(Child(_all, "OUTPUT_SETTINGS")).FirstOrDefault(e => Id(e) == id);
            return s != null && int.TryParse(Child(s, "TM")?.InnerText, out int tm) ? tm : 10;
        }

        string LogicGet(XmlElement r)
        {
            string sel = Child(r, "SEL")?.InnerText, ix = Child(r, "IX")?.InnerText;
            if (string.IsNullOrEmpty(ix)) return "Y";           // LOGIC_GET_COUNT: no consumer
            XmlElement l = FindLogic(sel, ix, Child(r, "ID")?.InnerText);
            if (l == null) return "N";
            string V(string n, string d) { string v = Child(l, n)?.InnerText; return string.IsNullOrEmpty(v) ? d : v; }
            return "<LOGIC><SEL>" + V("SEL", sel) + "</SEL><IX>" + V("IX", ix) + "</IX><ID>" + V("ID", "0") + "</ID><TS>" + V("TS", "0") + "</TS><CON>" + V("CON", "0") + "</CON></LOGIC>";
        }

        void StoreLogic(XmlElement r)
        {
            string sel = Child(r, "SEL")?.InnerText, ix = Child(r, "IX")?.InnerText, id = Child(r, "ID")?.InnerText;
            XmlElement logics = Child(_all, "LOGICS");
            if (logics == null) { logics = _doc.CreateElement("LOGICS"); _all.InsertBefore(logics, Child(_all, "BAZA")); }
            XmlElement l = FindLogic(sel, ix, id);
            if (l == null)
            {
                int next = Children(logics).Select(e => int.TryParse(Child(e, "ID")?.InnerText, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
                l = _doc.CreateElement("LOGIC");
                logics.AppendChild(l);
                Set(l, "SEL", string.IsNullOrEmpty(sel) ? "0" : sel);
                Set(l, "IX", string.IsNullOrEmpty(ix) ? "0" : ix);
                Set(l, "ID", string.IsNullOrEmpty(id) || id == "0" ? next.ToString(Inv) : id);
            }
            foreach (XmlElement f in Children(r))
            {
                if (f.Name == "SEL" || f.Name == "IX" || f.Name == "ID" || f.Name == "NUM") continue;
                if (f.InnerText.Length == 0 && f.Name != "TXT") continue;   // an empty number would break the app's GET_ALL import
                Set(l, f.Name, f.InnerText);
            }
        }

        /// <summary>By ID when it names a stored logic, else by SEL and IX.</summary>
        XmlElement FindLogic(string sel, string ix, string id)
        {
            var all = Children(Child(_all, "LOGICS")).ToList();
            XmlElement l = null;
            if (!string.IsNullOrEmpty(id)) l = all.FirstOrDefault(e => Child(e, "ID")?.InnerText == id);
            if (l == null && !string.IsNullOrEmpty(sel) && !string.IsNullOrEmpty(ix))
                l = all.FirstOrDefault(e => Child(e, "SEL")?.InnerText == sel && Child(e, "IX")?.InnerText == ix);
            return l;
        }

        void StoreSet(XmlElement r)
        {
            foreach (XmlElement io in Children(r))
            {
                string section = io.Name == "OUTPUT" ? "OUTPUT_SETTINGS" : io.Name == "INPUT" ? "INPUT_SETTINGS" : "TEMPERATURE_SETTINGS";
                XmlElement slot = Children(Child(_all, section)).FirstOrDefault(e => Id(e) == Id(io));
                if (slot == null) continue;
                foreach (XmlElement f in Children(io))
                    if (f.InnerText.Length > 0) Set(slot, f.Name, f.InnerText);
            }
        }

        void StoreSettings(XmlElement r)
        {
            XmlElement st = Child(_all, "SETTINGS");
            foreach (XmlElement f in Children(r))
            {
                if (f.Name == "DEVID") continue;                         // arrives as 8 hex digits
                if (NumericSettings.Contains(f.Name) && !int.TryParse(f.InnerText, out _)) continue;
                Set(st, f.Name, f.InnerText);
            }
        }

        void Replace(string name, XmlElement received)
        {
            XmlElement old = Child(_all, name);
            XmlNode imported = _doc.ImportNode(received, true);
            if (old != null) _all.ReplaceChild(imported, old); else _all.AppendChild(imported);
        }

        // ---------------------------------------------------------------- readings (REST logger)
        void SeedReadings()
        {
            // every 30 minutes over the last 32 days: a daily swing plus a slow day-to-day drift,
            // so Dan / Tjedan / Mjesec look different; then one reading now
            DateTime now = DateTime.Now, start = now.Date.AddDays(-32);
            foreach (var t in _temps)
            {
                for (DateTime d = start; d < now; d = d.AddMinutes(30))
                {
                    double day = (d - start).TotalDays;
                    double v = t.Value + 2.0 * Math.Sin((d.TimeOfDay.TotalHours - 9) / 24 * 2 * Math.PI)
                               + 1.5 * Math.Sin(day * 0.7 + t.Key) + 0.5 * Math.Sin(day * 3.1);
                    Record(t.Key, d, Math.Round(v, 1));
                }
                Record(t.Key, now, t.Value);
            }
        }

        void Record(int id, DateTime when, double v)
        {
            if (!_readings.TryGetValue(id, out var l)) _readings[id] = l = new List<KeyValuePair<DateTime, double>>();
            l.Add(new KeyValuePair<DateTime, double>(when, v));
        }

        internal void StopTimers()
        {
            lock (_lock) { foreach (var t in _timers) t.Dispose(); _timers.Clear(); }
        }

        // ---------------------------------------------------------------- xml helpers
        internal static XmlElement Child(XmlElement e, string name) =>
            e?.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.Name == name);
        static IEnumerable<XmlElement> Children(XmlElement e) =>
            e == null ? Enumerable.Empty<XmlElement>() : e.ChildNodes.OfType<XmlElement>().ToList();
        static int Id(XmlElement e) => int.TryParse(Child(e, "ID")?.InnerText, out int n) ? n : -1;
        static void Set(XmlElement e, string name, string text)
        {
            XmlElement c = Child(e, name);
            if (c == null) { c = e.OwnerDocument.CreateElement(name); e.AppendChild(c); }
            c.InnerText = text;
        }
        internal static string F(double v) => v.ToString("0.0#", Inv);
        internal static double ParseD(string s) => double.Parse(s.Replace(",", "."), NumberStyles.Float, Inv);
    }
}
