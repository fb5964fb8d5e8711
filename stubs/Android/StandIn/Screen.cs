// Stand-in for what Xamarin.Forms.Platform.Android shows: the platform's modal stack and the page on top,
// printed as text (shared/DESIGN.md, "The phone"). It sends Appearing/Disappearing as pages come on top or
// leave, shows alerts, action sheets and prompts as event lines, and creates the registered renderers of
// the elements shown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android.StandIn
{
    /// <summary>Something shown that a command can act on.</summary>
    public sealed class Target
    {
        public string Kind;          // toolbar, button, label, entry, switch, picker, row, tile, view
        public string Text;          // what the screen shows for it
        public string Name;          // x:Name / StyleId
        public string[] Keys;        // texts a `tap`/`hold`/`menu` matches
        public Element Element;
        public Cell Cell;
        public Action Tap;
        public Action Hold;
    }

    public sealed class Screen : INavigation
    {
        readonly MainLoop loop;
        readonly List<Page> modals = new List<Page>();
        readonly List<object> dialogs = new List<object>();
        readonly ConditionalWeakTable<BindableObject, object> renderers = new ConditionalWeakTable<BindableObject, object>();
        List<Page> appeared = new List<Page>();
        Page mainPage;
        string last;
        bool paused;

        public Screen(MainLoop loop)
        {
            this.loop = loop;
            loop.Idle = () => Refresh(false);
        }

        public Application App { get; private set; }
        public IReadOnlyList<object> Dialogs => dialogs;
        public List<Target> Targets { get; private set; } = new List<Target>();

        /// <summary>What LoadApplication does: the application's navigation goes through this platform.</summary>
        public void Load(Application app)
        {
            App = app;
            app.NavigationProxy.Inner = this;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) => loop.Post(() => Open(a,
                $"alert: {a.Title} | {a.Message} [{Join(a.Accept, a.Cancel)}]")));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (p, a) => loop.Post(() => Open(a,
                $"sheet: {a.Title} [{Join(new[] { a.Destruction }.Concat(a.Buttons ?? Enumerable.Empty<string>()).Append(a.Cancel).ToArray())}]")));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (p, a) => loop.Post(() => Open(a,
                $"prompt: {a.Title} | {a.Message} [{Join(a.Accept, a.Cancel)}]")));
        }

        public void Unload()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            if (App != null && App.NavigationProxy.Inner == this) App.NavigationProxy.Inner = null;
            App = null;
        }

        static string Join(params string[] buttons) => string.Join("|", buttons.Where(b => !string.IsNullOrEmpty(b)));

        void Open(object dialog, string line)
        {
            dialogs.Add(dialog);
            Emulator.Print(line);
        }

        /// <summary>Completes the newest open dialog that has this button; false if none has.</summary>
        public bool Answer(string button)
        {
            for (int i = dialogs.Count - 1; i >= 0; i--)
            {
                switch (dialogs[i])
                {
                    case AlertArguments a when button == a.Accept || button == a.Cancel:
                        dialogs.RemoveAt(i);
                        a.SetResult(button == a.Accept);
                        return true;
                    case ActionSheetArguments s when button == s.Cancel || button == s.Destruction || (s.Buttons?.Contains(button) ?? false):
                        dialogs.RemoveAt(i);
                        s.SetResult(button);
                        return true;
                    case PromptArguments p:
                        dialogs.RemoveAt(i);
                        // In this stub any button answers a prompt. Cancel gives null, Accept
                        // gives the initial value unchanged, and any other word is taken as the
                        // typed text, whereas on Android the user edits a field and Accept returns
                        // what that field holds.
                        p.SetResult(button == p.Cancel ? null : button == p.Accept ? p.InitialValue : button);
                        return true;
                }
            }
            return false;
        }

        /// <summary>The back button while a dialog is open: it is dismissed.</summary>
        public bool DismissDialog()
        {
            if (dialogs.Count == 0) return false;
            object d = dialogs[dialogs.Count - 1];
            dialogs.RemoveAt(dialogs.Count - 1);
            (d as AlertArguments)?.SetResult(false);
            (d as ActionSheetArguments)?.SetResult((d as ActionSheetArguments).Cancel);
            (d as PromptArguments)?.SetResult(null);
            return true;
        }

        /// <summary>The page on top: the top modal, else the main page; then down through the NavigationPage.</summary>
        public List<Page> Chain()
        {
            var chain = new List<Page>();
            for (Page p = modals.LastOrDefault() ?? App?.MainPage; p != null; p = (p as IPageContainer<Page>)?.CurrentPage)
                chain.Add(p);
            return chain;
        }

        public Page TopPage => Chain().LastOrDefault();

        /// <summary>What the Android back button does in FormsAppCompatActivity: the top page first, then a modal is popped.</summary>
        public bool SendBackButtonPressed()
        {
            Page top = modals.LastOrDefault() ?? App?.MainPage;
            if (top == null) return false;
            if (top.SendBackButtonPressed()) return true;
            if (modals.Count == 0) return false;
            App.NavigationProxy.PopModalAsync();
            return true;
        }

        /// <summary>What Forms on Android sends on pause and resume: Disappearing and Appearing to the main
        /// page's current page only, whether or not a modal covers it; modal pages get none.</summary>
        public void Sleep()
        {
            App?.MainPage?.SendDisappearing();
            paused = true;
        }

        public void Resume()
        {
            if (paused) App?.MainPage?.SendAppearing();
            paused = false;
            Refresh(false);
        }

        /// <summary>Prints the page on top if it changed (or if forced), then brings Appearing/Disappearing
        /// up to date, and again while that changes which page is on top.</summary>
        public void Refresh(bool force)
        {
            if (App == null) return;
            if (App.MainPage != mainPage)
            {
                mainPage = App.MainPage;
                modals.Clear();
            }
            for (int i = 0; i < 10; i++)
            {
                var lines = Render(out List<Target> targets);
                Targets = targets;
                string text = string.Join("\n", lines);
                if (force || text != last)
                    foreach (string line in lines) Emulator.Print(line);
                last = text;
                force = false;
                if (paused || !SyncPages()) return;
            }
        }

        /// <summary>Sends Disappearing to the pages that left the top and Appearing to those that came; true if any did.</summary>
        bool SyncPages()
        {
            foreach (Page page in AllPages()) page.IsPlatformEnabled = true;
            List<Page> now = Chain();
            List<Page> gone = appeared.Where(p => !now.Contains(p)).Reverse().ToList();
            List<Page> come = now.Where(p => !appeared.Contains(p)).ToList();
            appeared = now;
            foreach (Page p in gone) p.SendDisappearing();
            foreach (Page p in come) p.SendAppearing();
            return gone.Count + come.Count > 0;
        }

        IEnumerable<Page> AllPages()
        {
            var roots = new List<Page>(modals);
            if (App?.MainPage != null) roots.Insert(0, App.MainPage);
            var stack = new Stack<Element>(roots);
            while (stack.Count > 0)
            {
                Element e = stack.Pop();
                if (e is Page page) yield return page;
                foreach (Element child in ((IElementController)e).LogicalChildren.OfType<Page>()) stack.Push(child);
            }
        }

        // ---- the text of the page on top ----

        public List<string> Render(out List<Target> targets)
        {
            var lines = new List<string>();
            targets = new List<Target>();
            List<Page> chain = Chain();
            Page top = chain.LastOrDefault();
            if (top == null) return lines;
            lines.Add($"== {(string.IsNullOrEmpty(top.Title) ? top.GetType().Name : top.Title)} ==");
            foreach (Page page in chain)
                foreach (ToolbarItem item in page.ToolbarItems)
                {
                    string text = string.IsNullOrEmpty(item.Text) ? FileOf(item.IconImageSource) : item.Text;
                    lines.Add("toolbar: " + text);
                    ToolbarItem it = item;
                    targets.Add(new Target { Kind = "toolbar", Text = text, Name = item.StyleId, Keys = new[] { text }, Element = item,
                        Tap = () => ((IMenuItemController)it).Activate() });
                }
            if (top.IsBusy) lines.Add("busy");
            Walk(top, lines, targets);
            return lines;
        }

        void Walk(Element e, List<string> lines, List<Target> targets)
        {
            // Hidden elements, and everything they contain, are skipped and get no renderer,
            // unlike Forms on Android, which renders them with their view set to gone.
            if (e is VisualElement ve && !ve.IsVisible) return;
            Attach(e);
            string name = NameOf(e);
            switch (e)
            {
                case ListView list:
                    int index = 0;
                    foreach (Cell cell in list.TemplatedItems.ToList())
                    {
                        Row(list, cell, index++, lines, targets);
                    }
                    return;
                case View listControl when TapMethod(e.GetType()) != null:
                    foreach (View tile in ((IElementController)e).LogicalChildren.OfType<View>().Where(v => v.IsVisible).ToList())
                        Tile(listControl, tile, lines, targets);
                    return;
                case Label label:
                    string text = label.FormattedText?.ToString() ?? label.Text;
                    if (!string.IsNullOrEmpty(text)) lines.Add("label: " + text);
                    AddTappable(label, text, name, "label", targets);
                    return;
                case InputView input:
                    lines.Add($"entry {name}: {input.Text}");
                    targets.Add(new Target { Kind = "entry", Text = input.Text, Name = name, Keys = new[] { name }, Element = input });
                    return;
                case Button button:
                    lines.Add("button: " + button.Text);
                    targets.Add(new Target { Kind = "button", Text = button.Text, Name = name, Keys = new[] { button.Text, name }, Element = button,
                        Tap = () => button.SendClicked() });
                    return;
                case ImageButton imageButton:
                    string label2 = name ?? FileOf(imageButton.Source);
                    lines.Add("button: " + label2);
                    targets.Add(new Target { Kind = "button", Text = label2, Name = name, Keys = new[] { label2 }, Element = imageButton,
                        Tap = () => imageButton.SendClicked() });
                    return;
                case Switch sw:
                    lines.Add($"switch {name}: {(sw.IsToggled ? "on" : "off")}");
                    targets.Add(new Target { Kind = "switch", Name = name, Keys = new[] { name }, Element = sw });
                    return;
                case Picker picker:
                    string selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "";
                    lines.Add($"picker {name}: {selected} [{string.Join("|", picker.Items)}]");
                    targets.Add(new Target { Kind = "picker", Text = selected, Name = name, Keys = new[] { name }, Element = picker });
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning) lines.Add("busy");
                    return;
                case View view:
                    AddTappable(view, null, name, "view", targets);
                    break;
            }
            foreach (Element child in ((IElementController)e).LogicalChildren.ToList())
                Walk(child, lines, targets);
        }

        static void AddTappable(View view, string text, string name, string kind, List<Target> targets)
        {
            TapGestureRecognizer tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap == null) return;
            targets.Add(new Target { Kind = kind, Text = text, Name = name, Keys = new[] { text, name }, Element = view,
                Tap = () => tap.SendTapped(view) });
        }

        void Row(ListView list, Cell cell, int index, List<string> lines, List<Target> targets)
        {
            Attach(cell);
            string text;
            var keys = new List<string>();
            if (cell is TextCell textCell)
            {
                text = string.IsNullOrEmpty(textCell.Detail) ? textCell.Text : $"{textCell.Text} | {textCell.Detail}";
                keys.Add(textCell.Text);
                if (cell is ImageCell imageCell && FileOf(imageCell.ImageSource) is string file) text += $" ({file})";
            }
            else if (cell is ViewCell viewCell && viewCell.View != null)
            {
                text = TileText(viewCell.View, keys);
            }
            else return;
            keys.Add(text);
            lines.Add("item: " + text);
            // Holding a row does nothing in this stub, whereas Android opens the cell's context
            // actions on a long press; here the menu command activates them instead.
            targets.Add(new Target { Kind = "row", Text = text, Keys = keys.ToArray(), Element = list, Cell = cell,
                Tap = () => list.NotifyRowTapped(index, cell), Hold = () => { } });
        }

        void Tile(View listControl, View tile, List<string> lines, List<Target> targets)
        {
            var keys = new List<string>();
            string text = TileText(tile, keys);
            keys.Add(text);
            lines.Add("item: " + text);
            object item = tile.BindingContext;
            MethodInfo hold = listControl.GetType().GetMethod("NotifyItemHolding", new[] { typeof(object) });
            targets.Add(new Target { Kind = "tile", Text = text, Keys = keys.ToArray(), Element = tile,
                Tap = () => TapMethod(listControl.GetType()).Invoke(listControl, new[] { item }),
                Hold = hold == null ? null : () => hold.Invoke(listControl, new[] { item }) });
        }

        /// <summary>The texts of the visible labels joined by " | ", then the visible images' files in parentheses.</summary>
        string TileText(View root, List<string> keys)
        {
            var texts = new List<string>();
            var files = new List<string>();
            void Visit(Element e)
            {
                if (e is VisualElement v && !v.IsVisible) return;
                Attach(e);
                if (e is Label l && (l.FormattedText?.ToString() ?? l.Text) is string t && t.Length > 0) texts.Add(t);
                if (e is Image image && FileOf(image.Source) is string f) files.Add(f);
                foreach (Element child in ((IElementController)e).LogicalChildren.ToList()) Visit(child);
            }
            Visit(root);
            keys.AddRange(texts);
            string text = string.Join(" | ", texts);
            return files.Count == 0 ? text : $"{text} ({string.Join(", ", files)})";
        }

        static MethodInfo TapMethod(Type type) => type.GetMethod("NotifyItemTapped", new[] { typeof(object) });

        static string FileOf(ImageSource source) =>
            source is FileImageSource file && !string.IsNullOrEmpty(file.File) ? Path.GetFileName(file.File) : null;

        /// <summary>x:Name (the XAML loader sets StyleId from it), else the AutomationId.</summary>
        public static string NameOf(Element e) => string.IsNullOrEmpty(e.StyleId) ? e.AutomationId : e.StyleId;

        /// <summary>Creates the renderer registered for the element (or cell) once: SetElement, then one draw.</summary>
        void Attach(BindableObject element)
        {
            // In this stub a renderer lives as long as its element and is never disposed when the
            // element leaves the screen, unlike Forms on Android, which disposes renderers when a
            // page is popped.
            if (renderers.TryGetValue(element, out _)) return;
            Type type = Registrar.Registered.GetHandlerTypeForObject(element);
            object renderer = null;
            var context = Forms.Context;
            if (type != null && typeof(IVisualElementRenderer).IsAssignableFrom(type))
            {
                var r = (IVisualElementRenderer)Create(type, context);
                renderers.Add(element, r);
                // The renderer is drawn only this once, on a blank canvas, so later changes reach
                // it only through OnElementPropertyChanged and never through another DispatchDraw,
                // as a redraw on Android would.
                r.SetElement((VisualElement)element);
                ((global::Android.Views.View)r).Draw(new global::Android.Graphics.Canvas());
                return;
            }
            if (type != null && typeof(CellRenderer).IsAssignableFrom(type))
            {
                var r = (CellRenderer)Create(type, context);
                renderers.Add(element, r);
                // The view that GetCell returns is dropped here, so nothing of the cell is
                // displayed except the text line that Row writes.
                r.GetCell((Cell)element, null, null, context);
                return;
            }
            renderers.Add(element, renderer);
        }

        static object Create(Type type, global::Android.Content.Context context) =>
            type.GetConstructor(new[] { typeof(global::Android.Content.Context) }) != null
                ? Activator.CreateInstance(type, context)
                : Activator.CreateInstance(type);

        public object RendererOf(BindableObject element) => renderers.TryGetValue(element, out object r) ? r : null;

        // ---- INavigation: the platform's modal stack (pushes go to a NavigationPage) ----

        public IReadOnlyList<Page> ModalStack => modals.ToList();
        public IReadOnlyList<Page> NavigationStack => new List<Page>();

        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        /// <summary>
        /// In this stub the animated flag is ignored: the page is already on the stack when the
        /// task completes, there is no animation, and Appearing comes at the next refresh.
        /// </summary>
        public Task PushModalAsync(Page page, bool animated) => OnMain(() => { modals.Add(page); return page; });

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        /// <summary>As in Forms, the page under the popped modal gets Appearing as the pop ends, not at the
        /// loop's next idle, so what runs after the await finds it already shown.</summary>
        public Task<Page> PopModalAsync(bool animated) => OnMain(() =>
        {
            if (modals.Count == 0) throw new InvalidOperationException("No modal page to pop.");
            Page page = modals[modals.Count - 1];
            modals.RemoveAt(modals.Count - 1);
            Refresh(false);
            return page;
        });

        Task<T> OnMain<T>(Func<T> change)
        {
            if (loop.IsMainThread) return Task.FromResult(change());
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            loop.Post(() => { try { done.SetResult(change()); } catch (Exception e) { done.SetException(e); } });
            return done.Task;
        }

        static Exception NotGlobal() => new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
        public Task PushAsync(Page page) => throw NotGlobal();
        public Task PushAsync(Page page, bool animated) => throw NotGlobal();
        public Task<Page> PopAsync() => throw NotGlobal();
        public Task<Page> PopAsync(bool animated) => throw NotGlobal();
        public Task PopToRootAsync() => throw NotGlobal();
        public Task PopToRootAsync(bool animated) => throw NotGlobal();
        public void InsertPageBefore(Page page, Page before) => throw NotGlobal();
        public void RemovePage(Page page) => throw NotGlobal();
    }
}
