// The start (stand-in for the Android device the app runs on, driven by a person or a test): it sets
// up the stand-in Android (tablet or phone), switches on the unit stand-ins, launches the app's
// MainLauncher activity (SplashActivity, which starts MainActivity, which creates App), and then runs
// typed commands on the UI thread: tap, set, drag, swipe, show, dialog, pause, resume, usb, wait.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android;
using Android.Content;
using BluetoothLE.Core;
using Commons.Music.Midi;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Application = Xamarin.Forms.Application;

namespace AndroidHost
{
    public sealed class HostOptions
    {
        /// <summary>A phone (MainPageMobile) instead of a tablet (MainPage).</summary>
        public bool Phone { get; set; }
        public int SdkInt { get; set; } = 33;
        /// <summary>The user's answer to the app's permission requests.</summary>
        public bool GrantPermissions { get; set; } = true;
        /// <summary>The app's data folder; by default one under the temp folder that outlives the run, as on a device.</summary>
        public string DataDirectory { get; set; }
        /// <summary>Copy everything printed to the console as it is printed.</summary>
        public bool Echo { get; set; }
        /// <summary>Screen density (px per dp); Android's are about 2 on tablets and 2.6 or more on phones.</summary>
        public double? Density { get; set; }
        /// <summary>The unit stand-ins: each IPeripheral is switched on, each IUsbMidiDevice is plugged by "usb on".</summary>
        public List<object> Units { get; } = new List<object>();
        public TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(30);
    }

    public sealed class Host : IDisposable
    {
        const string UsbStateAction = "android.hardware.usb.action.USB_STATE";
        readonly StringBuilder _output = new StringBuilder();
        readonly List<IUsbMidiDevice> _plugged = new List<IUsbMidiDevice>();
        TextWriter _console;

        Host(HostOptions options) { Options = options; }

        public HostOptions Options { get; }
        public IReadOnlyList<object> Units => Options.Units;
        public Application App => Application.Current;
        /// <summary>The page the app shows now.</summary>
        public Page CurrentPage => OnUi(() => (Emulator.TopActivity as FormsAppCompatActivity)?.Platform?.Page);
        /// <summary>Every line printed for an Android dialog since the start.</summary>
        public IReadOnlyList<string> DialogLines => Emulator.DialogLines;
        public IReadOnlyList<Android.App.AlertDialog> Dialogs => Emulator.Dialogs;
        /// <summary>Everything printed since the start.</summary>
        public string Output { get { lock (_output) return _output.ToString(); } }
        public bool IsRunning => Emulator.Looper?.IsAlive == true;
        /// <summary>The exception that ended the app ("FATAL EXCEPTION: main"), if one did.</summary>
        public Exception Crash => Emulator.Looper?.Crash;

        /// <summary>Boots the stand-in device, switches on the units and launches the app; returns when its main page shows.</summary>
        public static Host Start(HostOptions options = null)
        {
            var host = new Host(options ?? new HostOptions());
            host.Boot();
            return host;
        }

        void Boot()
        {
            // Everything the process prints (the app, the units, Android) is kept, and echoed if asked.
            _console = Console.Out;
            Console.SetOut(new HostWriter(this));
            Emulator.Out = Console.Out;
            Emulator.IsTablet = !Options.Phone;
            (Emulator.ScreenWidth, Emulator.ScreenHeight) = Options.Phone ? (412, 892) : (1280, 800);
            Emulator.DeviceName = Options.Phone ? "Android phone" : "Android tablet";
            Emulator.Density = Options.Density ?? (Options.Phone ? 2.625 : 2.0);
            Emulator.SdkInt = Options.SdkInt;
            Emulator.GrantPermissions = Options.GrantPermissions;
            Emulator.DataDirectory = Options.DataDirectory;
            Emulator.Boot();
            Radio.ScanCallbackDispatcher = action => Emulator.Looper.Post(action);
            foreach (var unit in Options.Units.OfType<IPeripheral>())
                Radio.SwitchOn(unit);
            // Android keeps the last USB_STATE broadcast from boot on: no cable.
            Emulator.SendBroadcast(UsbState(false, null), sticky: true);
            Emulator.Launch(typeof(SuperWingman.Droid.SplashActivity).Assembly);
            if (!WaitFor(() => Emulator.TopActivity is SuperWingman.Droid.MainActivity main && main.Platform?.Page != null, Options.StartTimeout))
            {
                Stop();
                throw Crash != null
                    ? new InvalidOperationException("The app died while starting: " + Crash.Message, Crash)
                    : new TimeoutException("The app did not show its main page");
            }
            Settle();
        }

        /// <summary>Runs one command line on the UI thread, waits for the app to settle and returns what was printed meanwhile.</summary>
        public string Run(string line)
        {
            int start;
            lock (_output) start = _output.Length;
            try
            {
                Execute(Tokens(line));
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Print("error: " + (e.InnerException ?? e).Message);
            }
            Settle();
            lock (_output) return _output.ToString(start, _output.Length - start);
        }

        void Execute(List<string> words)
        {
            if (words.Count == 0)
                return;
            string rest = string.Join(" ", words.Skip(1));
            OnUi(NameElements);
            switch (words[0].ToLowerInvariant())
            {
                case "tap":
                    OnUi(() => Tap(Find(rest)));
                    break;
                case "set" when words.Count >= 3:
                    OnUi(() => Set(Find(words[1]), string.Join(" ", words.Skip(2))));
                    break;
                case "drag" when words.Count >= 6 && words.Skip(words.Count - 4).All(IsNumber):
                    var named = string.Join(" ", words.Skip(1).Take(words.Count - 5));
                    var at = words.Skip(words.Count - 4).Select(Number).ToArray();
                    OnUi(() => Drag(Find(named), at[1], at[3], at[0], at[2]));
                    break;
                case "drag" when words.Count >= 4:
                    var name = string.Join(" ", words.Skip(1).Take(words.Count - 3));
                    OnUi(() => Drag(Find(name), Number(words[words.Count - 2]), Number(words[words.Count - 1])));
                    break;
                case "swipe" when words.Count >= 3:
                    OnUi(() => Swipe(Find(string.Join(" ", words.Skip(1).Take(words.Count - 2))), words[words.Count - 1]));
                    break;
                case "pull":
                    OnUi(() => Pull(Find(rest)));
                    break;
                case "show":
                    OnUi(() => Show(words.Count > 1 ? Find(rest) : CurrentPage));
                    break;
                case "dialog" when words.Count >= 2:
                    if (!OnUi(() => Emulator.PressDialogButton(rest)))
                        Print("no dialog has a button " + rest);
                    break;
                case "pause":
                    Print("pause: the user leaves the app (Home)");
                    OnUi(Emulator.GoHome);
                    break;
                case "resume":
                    Print("resume: the user returns to the app");
                    OnUi(Emulator.ReturnToApp);
                    break;
                case "usb" when words.Count >= 2 && words[1] == "on":
                    PlugUsb(words.Count > 2 ? words[2] : "midi");
                    break;
                case "usb" when words.Count >= 2 && words[1] == "off":
                    UnplugUsb();
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(words.Count > 1 ? Number(words[1]) : 1));
                    break;
                default:
                    Print("commands: tap NAME | set NAME VALUE | drag NAME [X1] Y1 [X2] Y2 | swipe NAME up|down|left|right | pull LIST | show [NAME] | dialog BUTTON | pause | resume | usb on [midi|mtp|ptp|audio_source] | usb off | wait [SECONDS] | quit");
                    break;
            }
        }

        // ---- Finding elements ----

        /// <summary>The visible elements under an element (list and table cells included), depth first.</summary>
        public static IEnumerable<Element> Visible(Element root)
        {
            if (root is VisualElement ve && !ve.IsVisible)
                yield break;
            yield return root;
            var children = ((IElementController)root).LogicalChildren.AsEnumerable();
            if (root is ListView || root is TableView)
                children = children.Concat(Cells((View)root));
            foreach (var child in children.ToList())
                foreach (var e in Visible(child))
                    yield return e;
        }

        /// <summary>The elements under root that the user sees: visible, and not under an opaque view drawn
        /// after them (the app stacks its tabs in one layout and raises the one it shows).</summary>
        public List<Element> Seen(Element root)
        {
            var order = Visible(CurrentPage).ToList();
            var index = new Dictionary<Element, int>();
            for (int i = 0; i < order.Count; i++)
                index[order[i]] = i;
            var covers = order.Where(e => e is VisualElement v && Opaque(v)).Select(e => (element: e, at: index[e], rect: Absolute(e))).ToList();
            var seen = new List<Element>();
            foreach (var e in Visible(root))
            {
                if (!index.TryGetValue(e, out int at))
                    continue;
                var r = Absolute(e);
                if (r.Width <= 0 || r.Height <= 0)
                    continue;
                if (!covers.Any(c => c.at > at && !IsUnder(c.element, e) && Covers(c.rect, r)))
                    seen.Add(e);
            }
            return seen;
        }

        static bool Opaque(VisualElement v)
        {
            static bool Solid(Color c) => !c.IsDefault && c.A >= 0.99;
            return v.Opacity >= 0.99 && (Solid(v.BackgroundColor) || (v.Background is SolidColorBrush b && Solid(b.Color)) || (v is BoxView box && Solid(box.Color)));
        }

        static bool Covers(Rectangle cover, Rectangle r) =>
            cover.X <= r.X + 0.5 && cover.Y <= r.Y + 0.5 && cover.Right >= r.Right - 0.5 && cover.Bottom >= r.Bottom - 0.5;

        static bool IsUnder(Element element, Element ancestor) => Ancestors(element).Contains(ancestor);

        /// <summary>The part of the screen an element shows in: its bounds on the screen, cut to its ancestors'.</summary>
        public static Rectangle Absolute(Element e)
        {
            if (e is ViewCell cell && cell.View != null)
                return Absolute(cell.View);
            if (!(e is VisualElement v))
                return e.Parent == null ? Rectangle.Zero : Absolute(e.Parent);
            return Place(v).clip;
        }

        static (Point origin, Rectangle clip) Place(VisualElement v)
        {
            var parent = Ancestors(v).OfType<VisualElement>().FirstOrDefault();
            if (parent == null)
                return (new Point(v.X, v.Y), v.Bounds);
            var (origin, clip) = Place(parent);
            var scroll = parent as ScrollView;
            var rect = new Rectangle(origin.X + v.X - (scroll?.ScrollX ?? 0), origin.Y + v.Y - (scroll?.ScrollY ?? 0), v.Width, v.Height);
            return (rect.Location, rect.Intersect(clip));
        }

        static IEnumerable<Cell> Cells(View list)
        {
            if (list is ListView listView)
                return ((ITemplatedItemsView<Cell>)listView).TemplatedItems.ToList();
            return ((TableView)list).Root.SelectMany(section => section).ToList();
        }

        static string TextOf(Element e) => e switch
        {
            Label l => l.FormattedText?.ToString() ?? l.Text,
            Button b => b.Text,
            Entry en => en.Text,
            Editor ed => ed.Text,
            TextCell tc => tc.Text,
            _ => null,
        };

        /// <summary>The element named NAME (its x:Name, i.e. StyleId) or showing the text NAME; NAME#N is the Nth of them.</summary>
        public Element Find(string name)
        {
            int index = 1;
            int hash = name.LastIndexOf('#');
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out var n))
            {
                index = n;
                name = name.Substring(0, hash);
            }
            return OnUi(() =>
            {
                var page = CurrentPage ?? throw new InvalidOperationException("no page is shown");
                for (bool scrolled = false; ; scrolled = true)
                {
                    var all = Seen(page);
                    var matches = all.Where(e => e.StyleId == name).ToList();
                    if (matches.Count == 0)
                        matches = all.Where(e => TextOf(e) == name).ToList();
                    if (matches.Count == 0)
                        matches = all.Where(e => string.Equals(TextOf(e)?.Trim(), name, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matches.Count >= index)
                        return matches[index - 1];
                    // Not in sight: the user scrolls the scroll view that holds it until it is.
                    var hidden = Visible(page).FirstOrDefault(e => (e.StyleId == name || TextOf(e) == name) && !all.Contains(e) && Ancestors(e).OfType<ScrollView>().FirstOrDefault() is ScrollView sv && all.Contains(sv));
                    if (scrolled || hidden == null)
                        throw new ArgumentException($"nothing named or showing \"{name}\"" + (index > 1 ? $" (#{index})" : ""));
                    ScrollTo((VisualElement)hidden);
                }
            });
        }

        void ScrollTo(VisualElement element)
        {
            var scroll = Ancestors(element).OfType<ScrollView>().First();
            double y = 0;
            for (Element e = element; e != scroll; e = e.Parent)
                if (e is VisualElement v)
                    y += v.Y;
            double top = y < scroll.ScrollY ? y : Math.Max(scroll.ScrollY, y + element.Height - scroll.Height);
            top = Math.Max(0, Math.Min(top, scroll.ContentSize.Height - scroll.Height));
            Print($"scroll: {Describe(scroll)} to y={top}");
            ((IScrollViewController)scroll).SetScrolledPosition(scroll.ScrollX, top);
        }

        /// <summary>Each shown element's name as Find takes it: NAME, or NAME#N when several elements have it.</summary>
        Dictionary<Element, string> _names = new Dictionary<Element, string>();

        void NameElements()
        {
            var page = CurrentPage;
            _names = new Dictionary<Element, string>();
            if (page == null)
                return;
            foreach (var group in Seen(page).Where(e => !string.IsNullOrEmpty(e.StyleId)).GroupBy(e => e.StyleId))
            {
                int n = 0;
                foreach (var e in group)
                    _names[e] = group.Count() == 1 ? e.StyleId : $"{e.StyleId}#{++n}";
            }
        }

        string NameOf(Element e) => _names.TryGetValue(e, out var name) ? name : e.StyleId;

        string Describe(Element e)
        {
            var text = TextOf(e);
            var name = string.IsNullOrEmpty(e.StyleId) ? "" : " #" + NameOf(e);
            return e.GetType().Name + name + (string.IsNullOrEmpty(text) ? "" : $" \"{text}\"");
        }

        /// <summary>Pull to refresh: the list shows its refreshing state and runs its refresh command.</summary>
        void Pull(Element target)
        {
            if (!(target is ListView list) || !list.IsPullToRefreshEnabled)
                throw new InvalidOperationException(Describe(target) + " can't be pulled to refresh");
            Print("pull: " + Describe(list));
            list.IsRefreshing = true;
            if (list.RefreshCommand?.CanExecute(null) == true)
                list.RefreshCommand.Execute(null);
        }

        // ---- tap ----

        void Tap(Element target)
        {
            var tappable = Tappable(target) || IsListRow(target) ? target
                : Seen(target).Skip(1).FirstOrDefault(Tappable)
                ?? Ancestors(target).FirstOrDefault(a => Tappable(a) || IsListRow(a));
            if (tappable == null)
                throw new InvalidOperationException("nothing to tap at " + Describe(target));
            if (Disabled(tappable) is VisualElement visual)
                throw new InvalidOperationException(Describe(visual) + " is disabled");
            Print("tap: " + Describe(tappable) + (tappable == target ? "" : " (at " + Describe(target) + ")"));
            switch (tappable)
            {
                case Button button:
                    var controller = (IButtonController)button;
                    // Pressed, Released and Clicked run back to back inside one UI-thread call, so
                    // nothing posted between them runs before Clicked. On a device, the finger's
                    // down and up are separate input events with the main loop turning in between.
                    controller.SendPressed();
                    controller.SendReleased();
                    controller.SendClicked();
                    break;
                case ImageButton imageButton:
                    imageButton.SendPressed();
                    imageButton.SendReleased();
                    imageButton.SendClicked();
                    break;
                case Switch toggle:
                    toggle.SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled);
                    break;
                case CheckBox box:
                    box.SetValueFromRenderer(CheckBox.IsCheckedProperty, !box.IsChecked);
                    break;
                case Cell cell when cell.Parent is ListView list:
                    list.NotifyRowTapped(((ITemplatedItemsView<Cell>)list).TemplatedItems.IndexOf(cell), cell);
                    break;
                case Cell cell when cell.Parent is TableView table:
                    ((ITableViewController)table).Model.RowSelected(cell);
                    break;
                case View view:
                    // Every TapGestureRecognizer on the view fires on one tap, whatever its
                    // NumberOfTapsRequired. In Xamarin.Forms on a device, a recognizer that needs
                    // two taps does not fire on a single tap.
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        tap.SendTapped(view);
                    break;
            }
        }

        static bool Tappable(Element e) =>
            e is Button || e is ImageButton || e is Switch || e is CheckBox
            || (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any());

        /// <summary>The element, or the ancestor, that is disabled: as on Android, a disabled view's
        /// renderer takes the touches meant for the views inside it.</summary>
        static VisualElement Disabled(Element e) =>
            new[] { e }.Concat(Ancestors(e)).OfType<VisualElement>().FirstOrDefault(v => !v.IsEnabled);

        static bool IsListRow(Element e) => e is Cell && (e.Parent is ListView || e.Parent is TableView);

        static IEnumerable<Element> Ancestors(Element e)
        {
            for (var p = e.Parent; p != null; p = p.Parent)
                yield return p;
        }

        // ---- set ----

        void Set(Element target, string value)
        {
            Print($"set: {Describe(target)} = {value}");
            switch (target)
            {
                case InputView input when NativeEditText(input) is Android.Widget.EditText editText:
                    // The user touches the field, types, and presses the keyboard's action key.
                    editText.RequestFocus();
                    // The whole value lands in the field in one change, where typing on a device
                    // changes the text a character at a time. Handlers that react to each
                    // keystroke see only the final text here.
                    editText.Text = value;
                    editText.OnEditorAction(editText.ImeOptions == 0 ? Android.Views.InputMethods.ImeAction.Done : editText.ImeOptions);
                    break;
                case Entry entry:
                    // As with the native field, Text changes once to the full value and Completed
                    // follows at once. A device user types character by character and only then
                    // presses the keyboard's action key.
                    entry.Text = value;
                    ((IEntryController)entry).SendCompleted();
                    break;
                case Editor editor:
                    editor.Text = value;
                    ((IEditorController)editor).SendCompleted();
                    break;
                case Slider slider:
                    // The user drags the thumb there: drag start, the values on the way, drag end.
                    double from = slider.Value, to = Number(value);
                    ((ISliderController)slider).SendDragStarted();
                    // The thumb passes through just four values, the last being the target itself.
                    // For example, from 0 to 8 it sends 2, 4, 6 and 8. A real drag reports a value
                    // for each touch move, so there are usually many more in between.
                    for (int step = 1; step <= 4; step++)
                        slider.SetValueFromRenderer(Slider.ValueProperty, from + (to - from) * step / 4);
                    ((ISliderController)slider).SendDragCompleted();
                    break;
                case Stepper stepper:
                    // The value jumps straight to the number given. On a device, the user reaches
                    // it only through the stepper's buttons, one Increment per press, so each step
                    // in between would be seen.
                    stepper.SetValueFromRenderer(Stepper.ValueProperty, Number(value));
                    break;
                case Switch toggle:
                    toggle.SetValueFromRenderer(Switch.IsToggledProperty, OnOff(value));
                    break;
                case CheckBox box:
                    box.SetValueFromRenderer(CheckBox.IsCheckedProperty, OnOff(value));
                    break;
                case Picker picker:
                    int index = picker.Items.IndexOf(value);
                    if (index < 0)
                        index = picker.Items.ToList().FindIndex(i => string.Equals(i, value, StringComparison.OrdinalIgnoreCase));
                    if (index < 0 && !int.TryParse(value, out index))
                        throw new ArgumentException($"{Describe(picker)} has no item \"{value}\" (items: {string.Join(", ", picker.Items)})");
                    // A number that is not one of the items is taken as an index. A device user
                    // can only choose one of the listed items.
                    picker.SetValueFromRenderer(Picker.SelectedIndexProperty, index);
                    break;
                case DatePicker datePicker:
                    datePicker.SetValueFromRenderer(DatePicker.DateProperty, DateTime.Parse(value, CultureInfo.InvariantCulture));
                    break;
                default:
                    throw new InvalidOperationException("cannot set " + Describe(target));
            }
        }

        static Android.Widget.EditText NativeEditText(VisualElement element)
        {
            if (!(Platform.GetRenderer(element)?.View is Android.Views.ViewGroup group))
                return null;
            for (int i = 0; i < group.ChildCount; i++)
                if (group.GetChildAt(i) is Android.Widget.EditText editText)
                    return editText;
            return null;
        }

        static bool OnOff(string value) => value.ToLowerInvariant() switch
        {
            "on" or "true" or "1" or "yes" => true,
            "off" or "false" or "0" or "no" => false,
            _ => throw new ArgumentException("on or off, not " + value),
        };

        static double Number(string value) => double.Parse(value, CultureInfo.InvariantCulture);
        static bool IsNumber(string value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

        // ---- drag ----

        /// <summary>A finger down at (x1, y1), moved to (x2, y2) and lifted, in dp on the canvas (x: its middle unless given).</summary>
        void Drag(Element target, double y1, double y2, double? x1 = null, double? x2 = null)
        {
            var canvas = target as SKCanvasView ?? Visible(target).OfType<SKCanvasView>().FirstOrDefault()
                ?? throw new InvalidOperationException("no canvas at " + Describe(target));
            double xa = x1 ?? canvas.Width / 2, xb = x2 ?? xa;
            Print($"drag: {Describe(canvas)} from " + (x1 == null ? $"y={y1} to y={y2}" : $"({xa},{y1}) to ({xb},{y2})"));
            float scale = (float)Emulator.Density;
            SKPoint At(double f) => new SKPoint((float)(xa + (xb - xa) * f) * scale, (float)(y1 + (y2 - y1) * f) * scale);
            // A move is sent for each 10 dp of the longer axis, with at least one. For example,
            // dragging from y=100 to y=135 gives three moves at thirds of the way. On a device,
            // moves come at the touch input rate, so their count and spacing depend on the
            // finger's speed.
            int steps = Math.Max(1, (int)(Math.Max(Math.Abs(y2 - y1), Math.Abs(xb - xa)) / 10));
            canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Pressed, At(0)));
            for (int i = 1; i <= steps; i++)
                canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Moved, At((double)i / steps)));
            canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Released, At(1)));
        }

        // ---- swipe ----

        /// <summary>A quick swipe over NAME where no view inside takes the touch: the swipe gesture of
        /// NAME or of the nearest view around it that recognizes that direction.</summary>
        void Swipe(Element target, string direction)
        {
            var way = (SwipeDirection)Enum.Parse(typeof(SwipeDirection), direction, true);
            bool Swipes(Element e) => e is View v && v.GestureRecognizers.OfType<SwipeGestureRecognizer>().Any(g => (g.Direction & way) != 0);
            var view = (View)(new[] { target }.Concat(Ancestors(target)).FirstOrDefault(Swipes)
                ?? throw new InvalidOperationException($"nothing swipes {direction} at " + Describe(target)));
            if (Disabled(view) is VisualElement visual)
                throw new InvalidOperationException(Describe(visual) + " is disabled");
            Print($"swipe: {Describe(view)} {direction}" + (view == target ? "" : " (at " + Describe(target) + ")"));
            // The recognizers fire directly, with no touch travel. Their Threshold is never
            // checked, whereas Xamarin.Forms on a device fires a SwipeGestureRecognizer only when
            // the finger moves farther than that distance.
            foreach (var swipe in view.GestureRecognizers.OfType<SwipeGestureRecognizer>().Where(g => (g.Direction & way) != 0).ToList())
                swipe.SendSwiped(view, way);
        }

        // ---- show ----

        void Show(Element root)
        {
            if (root == null)
                throw new InvalidOperationException("no page is shown");
            if (root is Page page)
                Print($"{page.GetType().Name} ({(Emulator.IsTablet ? "tablet" : "phone")} {Emulator.Screen.Width}x{Emulator.Screen.Height})");
            var seen = new HashSet<Element>(Seen(root));
            foreach (var line in ShowLines(root, seen))
                Print(line);
            foreach (var dialog in Emulator.Dialogs)
                Print($"dialog showing: {dialog.Title} {string.Join(" ", dialog.Buttons.Select(b => "[" + b.Text + "]"))}");
        }

        IEnumerable<string> ShowLines(Element root, HashSet<Element> seen)
        {
            foreach (var e in VisibleExceptCells(root).Where(seen.Contains))
            {
                if (e is ListView || e is TableView)
                {
                    var cells = Cells((View)e);
                    yield return $"{Describe(e)}: {cells.Count()} rows";
                    foreach (var cell in cells)
                        yield return "  - " + string.Join(" ", Visible(cell).Select(State).Where(s => s != null));
                    continue;
                }
                var state = State(e);
                if (state != null)
                    yield return state + Owner(e);
            }
        }

        /// <summary>Like Visible, but a list's or table's rows are left to the list itself.</summary>
        static IEnumerable<Element> VisibleExceptCells(Element root)
        {
            if (root is VisualElement ve && !ve.IsVisible)
                yield break;
            yield return root;
            if (root is ListView || root is TableView)
                yield break;
            foreach (var child in ((IElementController)root).LogicalChildren.ToList())
                foreach (var e in VisibleExceptCells(child))
                    yield return e;
        }

        /// <summary>One element's text or state as the user sees it, or null for elements that show none.</summary>
        string State(Element e)
        {
            string disabled = e is VisualElement v && !v.IsEnabled ? " (disabled)" : "";
            switch (e)
            {
                case Label l when !string.IsNullOrEmpty(TextOf(l)):
                    return Describe(l);
                case Button b:
                    return Describe(b) + disabled;
                case Entry en:
                    return Describe(en) + (string.IsNullOrEmpty(en.Text) && !string.IsNullOrEmpty(en.Placeholder) ? $" (placeholder \"{en.Placeholder}\")" : "") + disabled;
                case Editor ed:
                    return Describe(ed) + disabled;
                case Switch s:
                    return Describe(s) + (s.IsToggled ? " on" : " off") + disabled;
                case CheckBox c:
                    return Describe(c) + (c.IsChecked ? " checked" : " unchecked") + disabled;
                case Slider sl:
                    return Describe(sl) + " " + sl.Value.ToString(CultureInfo.InvariantCulture) + disabled;
                case Picker p:
                    return Describe(p) + $" \"{(p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "")}\"" + disabled;
                case DatePicker d:
                    return Describe(d) + " " + d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + disabled;
                case ActivityIndicator a when a.IsRunning:
                    return Describe(a) + " (running)";
                case TextCell tc:
                    return Describe(tc);
                default:
                    return null;
            }
        }

        /// <summary>For an element without a name of its own: the named control of the app it belongs to.</summary>
        string Owner(Element e)
        {
            if (!string.IsNullOrEmpty(e.StyleId) && !string.IsNullOrEmpty(TextOf(e)))
                return "";
            var owner = Ancestors(e).FirstOrDefault(a => !string.IsNullOrEmpty(a.StyleId) && a.GetType().Namespace?.StartsWith("Xamarin.Forms") == false && !(a is Page));
            return owner == null ? "" : $" (in {owner.GetType().Name} #{NameOf(owner)})";
        }

        // ---- USB ----

        static Intent UsbState(bool connected, string function)
        {
            var intent = new Intent(UsbStateAction).PutExtra("connected", connected).PutExtra("configured", connected);
            if (function != null)
                intent.PutExtra(function, true);
            return intent;
        }

        void PlugUsb(string function)
        {
            Print($"usb: cable plugged in, USB function {function}");
            Emulator.SendBroadcast(UsbState(true, function), sticky: true);
            if (function != "midi")
                return;
            foreach (var unit in Options.Units.OfType<IUsbMidiDevice>().Except(_plugged).ToList())
            {
                MidiAccess.AttachUsb(unit);
                _plugged.Add(unit);
            }
        }

        void UnplugUsb()
        {
            Print("usb: cable unplugged");
            Emulator.SendBroadcast(UsbState(false, null), sticky: true);
            foreach (var unit in _plugged.ToList())
            {
                MidiAccess.DetachUsb(unit);
                _plugged.Remove(unit);
            }
        }

        // ---- Threads and output ----

        public T OnUi<T>(Func<T> func) => Emulator.Looper.Invoke(func);
        public void OnUi(Action action) => Emulator.Looper.Invoke(action);

        /// <summary>Waits until the condition (checked on the UI thread) holds; false on timeout or if the app died.</summary>
        public bool WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (IsRunning)
            {
                try
                {
                    if (OnUi(condition))
                        return true;
                }
                catch (InvalidOperationException) when (!IsRunning)
                {
                    return false;
                }
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>Waits until something printed since the start contains the text.</summary>
        public bool WaitForOutput(string text, TimeSpan timeout) => WaitFor(() => Output.Contains(text), timeout);

        /// <summary>Lets what a command set off on the UI thread run: everything posted meanwhile, a few rounds over.
        /// (Answers that come back later from other threads, such as a unit's, are for WaitFor.)</summary>
        public void Settle()
        {
            for (int round = 0; round < 3 && IsRunning; round++)
            {
                try { OnUi(() => { }); }
                catch (InvalidOperationException) { return; }
                Thread.Sleep(30);
            }
        }

        public void Print(string line) => Emulator.Print(line);

        static List<string> Tokens(string line)
        {
            var words = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line ?? "")
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) words.Add(current.ToString());
                    current.Clear();
                    any = false;
                }
                else { current.Append(c); any = true; }
            }
            if (any) words.Add(current.ToString());
            return words;
        }

        /// <summary>Ends the app's process: the main thread stops and the units are switched off.</summary>
        public void Stop()
        {
            Emulator.Looper?.Quit();
            foreach (var unit in _plugged.ToList())
                MidiAccess.DetachUsb(unit);
            _plugged.Clear();
            foreach (var unit in Options.Units.OfType<IPeripheral>())
                Radio.SwitchOff(unit);
            Radio.ScanCallbackDispatcher = action => action();
            if (_console != null)
                Console.SetOut(_console);
            _console = null;
        }

        public void Dispose() => Stop();

        sealed class HostWriter : TextWriter
        {
            readonly Host _host;
            public HostWriter(Host host) { _host = host; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) => Write(value.ToString());
            public override void Write(string value)
            {
                lock (_host._output) _host._output.Append(value);
                if (_host.Options.Echo)
                    _host._console?.Write(value);
            }
        }
    }
}
