// Stand-in for the devices, the relay server and the REST logger of the pribeRo app.
// The HTTP side (minimal HTTP/1.1, one request per connection): POST /api/Temperature of the REST
// temperature logger (shared/notes/devicescreen.md §3), answered from the simulated sensors' readings,
// and the app's HTTP proxy, which answers any GET with 200.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Controller
{
    public partial class Simulator
    {
        async Task HttpConnection(TcpClient c)
        {
            using (c)
            {
                var s = c.GetStream();
                var head = new List<byte>();
                var one = new byte[1];
                while (!EndsWithBlankLine(head))
                {
                    if (await s.ReadAsync(one, 0, 1) <= 0) return;
                    head.Add(one[0]);
                    if (head.Count > 65536) return;
                }
                string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] rl = lines[0].Split(' ');
                if (rl.Length < 2) return;
                string method = rl[0].ToUpperInvariant(), target = rl[1];
                int length = 0;
                bool expect = false;
                foreach (string h in lines.Skip(1))
                {
                    if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(h.Substring(15).Trim(), out length);
                    if (h.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase) && h.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) > 0) expect = true;
                }
                if (expect && length > 0)
                {
                    byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    await s.WriteAsync(cont, 0, cont.Length);
                }
                // Only a Content-Length body is read here, unlike an HTTP/1.1 server, which also
                // decodes chunked request bodies. A request sent with Transfer-Encoding: chunked
                // and no Content-Length gets length 0, so its body stays unread and the handler
                // sees an empty body.
                byte[] body = new byte[length];
                for (int got = 0; got < length;)
                {
                    int r = await s.ReadAsync(body, got, length - got);
                    if (r <= 0) return;
                    got += r;
                }
                // absolute-form (proxy): GET http://host/path -> path
                string path = target;
                var abs = Regex.Match(target, @"^[a-zA-Z]+://[^/]*(/.*)?$");
                if (abs.Success) path = abs.Groups[1].Success ? abs.Groups[1].Value : "/";

                int status = 200; string type = "application/json; charset=utf-8", text;
                if (method == "POST" && path.StartsWith("/api/Temperature", StringComparison.OrdinalIgnoreCase))
                    text = Temperature(path, Encoding.UTF8.GetString(body));
                else if (method == "GET" || method == "HEAD")
                { type = "text/html"; text = "<html><body>ok</body></html>"; Say("http: " + method + " " + target + " -> 200"); }
                else
                { status = 404; type = "text/plain"; text = "not found"; Say("http: " + method + " " + target + " -> 404"); }

                byte[] payload = Encoding.UTF8.GetBytes(text);
                string resp = "HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") + "\r\nContent-Type: " + type +
                              "\r\nContent-Length: " + payload.Length + "\r\nConnection: close\r\n\r\n";
                byte[] h2 = Encoding.ASCII.GetBytes(resp);
                await s.WriteAsync(h2, 0, h2.Length);
                if (method != "HEAD") await s.WriteAsync(payload, 0, payload.Length);
                await s.FlushAsync();
                c.Client.Shutdown(SocketShutdown.Send);
            }
        }

        /// <summary>?serialNumber=123&amp;signalId=1, body {"dateTimeFrom":"yyyy-MM-dd","dateTimeUntil":"yyyy-MM-dd"}: the readings of those days.</summary>
        string Temperature(string path, string body)
        {
            var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int qm = path.IndexOf('?');
            if (qm >= 0)
                foreach (string kv in path.Substring(qm + 1).Split('&'))
                {
                    int eq = kv.IndexOf('=');
                    if (eq > 0) q[Uri.UnescapeDataString(kv.Substring(0, eq))] = Uri.UnescapeDataString(kv.Substring(eq + 1));
                }
            DateTime from = JsonDate(body, "dateTimeFrom") ?? DateTime.Today;
            DateTime until = JsonDate(body, "dateTimeUntil") ?? from;
            var sb = new StringBuilder("[");
            int count = 0;
            if (q.TryGetValue("serialNumber", out string sn) && int.TryParse(sn, out int serial) && Device(serial) is SimDevice d
                && q.TryGetValue("signalId", out string sid) && int.TryParse(sid, out int sensor))
            {
                string name = d.SensorName(sensor).Replace("\\", "\\\\").Replace("\"", "\\\"");
                foreach (var r in d.Readings(sensor).Where(r => r.Key.Date >= from.Date && r.Key.Date <= until.Date).OrderBy(r => r.Key))
                {
                    if (count++ > 0) sb.Append(',');
                    sb.Append("{\"Name\":\"").Append(name).Append("\",\"DeviceDateTime\":\"")
                      .Append(r.Key.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture))
                      .Append("\",\"Value\":").Append(r.Value.ToString("0.0##", CultureInfo.InvariantCulture)).Append('}');
                }
            }
            Say("http: POST " + path + " " + from.ToString("yyyy-MM-dd") + ".." + until.ToString("yyyy-MM-dd") + " -> " + count + " readings");
            return sb.Append(']').ToString();
        }

        static DateTime? JsonDate(string body, string field)
        {
            var m = Regex.Match(body ?? "", "\"" + field + "\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success && DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t) ? t : (DateTime?)null;
        }

        static bool EndsWithBlankLine(List<byte> b)
        {
            int n = b.Count;
            return n >= 4 && b[n - 4] == '\r' && b[n - 3] == '\n' && b[n - 2] == '\r' && b[n - 1] == '\n';
        }
    }
}
