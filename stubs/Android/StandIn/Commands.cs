// Stand-in for the phone's user: the typed commands of the text screen (shared/DESIGN.md), run on the
// main loop. Run returns the target it could not find (null when done), so the caller can retry a
// little while before printing `no such: <target>`, as a user waits for a thing to show.
using System;
using System.Linq;
using Android.App;
using OneSignalSDK.Xamarin;

namespace Xamarin.Forms.Platform.Android.StandIn
{
    public static class Commands
    {
        public static string Run(string line)
        {
            string verb = Split(line, out string rest);
            Screen screen = Emulator.Screen;
            screen.Refresh(false);
            Target target;
            switch (verb)
            {
                case "tap":
                    if ((target = Find(rest, t => t.Tap != null)) == null) return rest;
                    if (!Enabled(target)) Emulator.Print("disabled: " + rest);
                    else target.Tap();
                    return null;
                case "hold":
                    if ((target = Find(rest, t => t.Hold != null)) == null) return rest;
                    target.Hold();
                    return null;
                case "type":
                    string name = Split(rest, out string text);
                    // The text is then set all at once, so the entry sees a single change and no
                    // Focused or Completed event, whereas typing on a phone changes it once for
                    // each keystroke.
                    if ((target = Named(name, "entry")) == null) return name;
                    ((InputView)target.Element).Text = text;
                    return null;
                case "toggle":
                    if ((target = Named(rest, "switch")) == null) return rest;
                    var sw = (Switch)target.Element;
                    sw.IsToggled = !sw.IsToggled;
                    return null;
                case "pick":
                    name = Split(rest, out string item);
                    if ((target = Named(name, "picker")) == null) return name;
                    var picker = (Picker)target.Element;
                    if (picker.Items.IndexOf(item) < 0) return item;
                    picker.SelectedIndex = picker.Items.IndexOf(item);
                    return null;
                case "menu":
                    foreach (Target row in screen.Targets.Where(t => t.Cell != null))
                        foreach (string key in row.Keys.Where(k => !string.IsNullOrEmpty(k) && rest.StartsWith(k + " ", StringComparison.Ordinal)))
                        {
                            string action = rest.Substring(key.Length + 1);
                            MenuItem menu = row.Cell.ContextActions.FirstOrDefault(m => m.Text == action);
                            if (menu == null) continue;
                            ((IMenuItemController)menu).Activate();
                            return null;
                        }
                    return rest;
                case "answer":
                    return screen.Answer(rest) ? null : rest;
                case "back":
                    if (!screen.DismissDialog()) Emulator.TopActivity?.OnBackPressed();
                    return null;
                case "sleep":
                    Emulator.TopActivity?.Pause();
                    return null;
                case "resume":
                    Emulator.TopActivity?.Resume();
                    return null;
                case "push":
                    string serial = Split(rest, out string message);
                    if (!OneSignal.Default.Receive(serial, message)) Emulator.Print("push not delivered: " + serial);
                    return null;
                case "open":
                    return OneSignal.Default.Open(rest) ? null : rest;
                case "show":
                    screen.Refresh(true);
                    return null;
                default:
                    Emulator.Print("unknown command: " + line);
                    return null;
            }
        }

        static string Split(string text, out string rest)
        {
            text = text.Trim();
            int space = text.IndexOf(' ');
            rest = space < 0 ? "" : text.Substring(space + 1).Trim();
            return space < 0 ? text : text.Substring(0, space);
        }

        /// <summary>The first target shown with that text or name: exact first, then ignoring case.</summary>
        static Target Find(string text, Func<Target, bool> can)
        {
            var targets = Emulator.Screen.Targets.Where(can).ToList();
            return targets.FirstOrDefault(t => t.Keys.Contains(text))
                ?? targets.FirstOrDefault(t => t.Keys.Any(k => string.Equals(k, text, StringComparison.OrdinalIgnoreCase)));
        }

        static Target Named(string name, string kind) =>
            Emulator.Screen.Targets.FirstOrDefault(t => t.Kind == kind && t.Name == name);

        static bool Enabled(Target target)
        {
            if (target.Cell != null && !target.Cell.IsEnabled) return false;
            if (target.Element is MenuItem menu) return menu.IsEnabled;
            for (Element e = target.Element; e != null; e = e.Parent)
                if (e is VisualElement v && !v.IsEnabled) return false;
            return true;
        }
    }
}
