// Stand-in for the Xamarin.Forms platform: Forms.Init/Run, the main loop, and the console device that shows the screen and takes commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Input;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace Xamarin.Forms
{
    public static class Forms
    {
        // Installs the main loop on the calling thread.
        public static void Init()
        {
            MainLoop.Instance = new MainLoop();
            SynchronizationContext.SetSynchronizationContext(MainLoop.Instance);
        }

        // Creates and shows the app on the main loop (installed by Init on this thread) and carries out the
        // commands read from stdin; end of input quits.
        public static void Run(Func<Application> create)
        {
            var loop = MainLoop.Instance;
            loop.Post(_ => ConsoleDevice.ShowApp(create), null);
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    try
                    {
                        if (line.Trim() != "")
                        {
                            ConsoleDevice.Execute(line);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message);
                    }
                }
                loop.Stop();
            }) { IsBackground = true }.Start();
            loop.Run();
            Environment.Exit(0);
        }
    }

    // The main loop: a single-thread SynchronizationContext that also runs the layout pass every ~100 ms.
    internal sealed class MainLoop : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback Callback, object State)> _queue = new Queue<(SendOrPostCallback, object)>();
        private bool _stopped;

        internal static MainLoop Instance { get; set; }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_queue)
            {
                if (!_stopped)
                {
                    _queue.Enqueue((d, state));
                    Monitor.Pulse(_queue);
                }
            }
        }

        internal void Stop()
        {
            lock (_queue)
            {
                _stopped = true;
                _queue.Clear();
                Monitor.Pulse(_queue);
            }
        }

        internal void Run()
        {
            var clock = Stopwatch.StartNew();
            long nextPass = 100;
            while (true)
            {
                (SendOrPostCallback Callback, object State) item = default;
                bool pass;
                lock (_queue)
                {
                    while (!_stopped && _queue.Count == 0 && clock.ElapsedMilliseconds < nextPass)
                    {
                        Monitor.Wait(_queue, (int)Math.Max(1, nextPass - clock.ElapsedMilliseconds));
                    }
                    if (_stopped)
                    {
                        return;
                    }
                    pass = clock.ElapsedMilliseconds >= nextPass;
                    if (!pass)
                    {
                        item = _queue.Dequeue();
                    }
                }
                try
                {
                    if (pass)
                    {
                        nextPass = clock.ElapsedMilliseconds + 100;
                        ConsoleDevice.Layout();
                    }
                    else
                    {
                        item.Callback(item.State);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }
    }

    public static class ConsoleDevice
    {
        /// <summary>
        /// This stub lays out on a fixed 540 by 960 screen, whereas a Xamarin.Forms app gets its
        /// size from the device it runs on.
        /// </summary>
        private const double ScreenWidth = 540;
        private const double ScreenHeight = 960;

        private static readonly object _printLock = new object();
        private static StringBuilder _capture;
        private static List<InputView> _shownInputs = new List<InputView>();
        private static Thread _thread;

        public static Action<Page, Point> Touch { get; set; }

        public static Action<Page, string> KeyUp { get; set; }

        public static Action<string, string> Push { get; set; }

        public static void Print(string line)
        {
            lock (_printLock)
            {
                Console.WriteLine(line);
                _capture?.AppendLine(line);
            }
        }

        public static void Start(Func<Application> create)
        {
            var shown = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                Forms.Init();
                var loop = MainLoop.Instance;
                loop.Post(_ =>
                {
                    try
                    {
                        ShowApp(create);
                    }
                    finally
                    {
                        shown.Set();
                    }
                }, null);
                loop.Run();
            }) { IsBackground = true };
            _thread.Start();
            shown.Wait();
        }

        public static void Stop()
        {
            MainLoop.Instance.Stop();
            _thread.Join();
        }

        public static string Execute(string command)
        {
            var capture = new StringBuilder();
            lock (_printLock)
            {
                _capture = capture;
            }
            try
            {
                var parts = command.Trim().Split(' ', 2);
                var arg = parts.Length > 1 ? parts[1].Trim() : "";
                if (parts[0] == "wait")
                {
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture)));
                }
                else
                {
                    var done = new ManualResetEventSlim();
                    MainLoop.Instance.Post(_ =>
                    {
                        try
                        {
                            CarryOut(parts[0], arg, command.Trim());
                        }
                        finally
                        {
                            done.Set();
                        }
                    }, null);
                    done.Wait();
                }
            }
            finally
            {
                lock (_printLock)
                {
                    _capture = null;
                }
            }
            return capture.ToString();
        }

        internal static void ShowApp(Func<Application> create)
        {
            _shownInputs = new List<InputView>();
            VisualElement.Focused = null;
            create().Show();
            Layout();
        }

        // The layout pass: sizes what is newly on screen (or got new bounds) and paints canvases never painted.
        internal static void Layout()
        {
            var page = Application.Current?.MainPage;
            if (page != null)
            {
                Layout(page, ScreenWidth, ScreenHeight);
            }
        }

        internal static string OneLine(string text) => (text ?? "").Replace("\r\n", " | ").Replace("\n", " | ");

        private static void Layout(Element element, double width, double height)
        {
            if (element is View view && view.LayoutBounds is Rectangle bounds)
            {
                width = bounds.Width;
                height = bounds.Height;
            }
            if (element is VisualElement visual)
            {
                var resized = visual.SetSize(width, height);
                if (visual is SKCanvasView canvas && (resized || canvas.Surface == null))
                {
                    canvas.InvalidateSurface();
                }
            }
            // Each child here gets its parent's full width and height, or the size of its own
            // LayoutBounds. Xamarin.Forms layouts instead measure their children and divide the
            // space, so the sizes seen under this stub differ from those on a device.
            foreach (var child in element.ShownChildren.ToList())
            {
                Layout(child, width, height);
            }
        }

        private static void CarryOut(string name, string arg, string command)
        {
            switch (name)
            {
                case "show":
                    Show(arg == "" ? "screen.png" : arg);
                    break;
                case "tap":
                    Tap(arg);
                    break;
                case "type":
                    var numberText = arg.Split(' ', 2);
                    var input = _shownInputs[int.Parse(numberText[0]) - 1];
                    input.Focus();
                    input.Text = numberText.Length > 1 ? numberText[1] : "";
                    break;
                case "touch":
                    var xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Touch?.Invoke(CurrentPage(), new Point(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture)));
                    break;
                case "key":
                    KeyUp?.Invoke(CurrentPage(), arg);
                    break;
                case "back":
                    Application.Current.MainPage.SendBackButtonPressed();
                    break;
                case "push":
                    var titleMessage = arg.Split('|', 2);
                    Push?.Invoke(titleMessage[0], titleMessage.Length > 1 ? titleMessage[1] : "");
                    break;
                default:
                    Print("unknown command: " + command);
                    break;
            }
        }

        // The page the user looks at: the NavigationPage layer of a plain MultiPage, down through the
        // NavigationPage's and CarouselPage's CurrentPage.
        private static Page CurrentPage()
        {
            var page = Application.Current.MainPage;
            while (true)
            {
                switch (page)
                {
                    case NavigationPage navigationPage:
                        page = navigationPage.CurrentPage;
                        break;
                    case CarouselPage carouselPage:
                        page = carouselPage.CurrentPage;
                        break;
                    case MultiPage<Page> layers:
                        page = layers.Children.OfType<NavigationPage>().LastOrDefault() ?? layers.Children.Last();
                        break;
                    default:
                        return page;
                }
            }
        }

        // The top-level views of the content of the layers above the NavigationPage layer, topmost last.
        private static IEnumerable<Element> MessageBoxes()
        {
            var layers = (Application.Current.MainPage as MultiPage<Page>)?.Children.ToList() ?? new List<Page>();
            var navigationLayer = layers.FindLastIndex(layer => layer is NavigationPage);
            return navigationLayer < 0
                ? Enumerable.Empty<Element>()
                : layers.Skip(navigationLayer + 1).OfType<ContentPage>().SelectMany(layer => Element.One(layer.Content).SelectMany(content => content.ShownChildren)).ToList();
        }

        // The element and its shown descendants in tree order; only the visible ones if visibleOnly.
        private static IEnumerable<Element> Tree(Element element, bool visibleOnly)
        {
            if (visibleOnly && element is VisualElement { IsVisible: false })
            {
                return Enumerable.Empty<Element>();
            }
            return new[] { element }.Concat(element.ShownChildren.SelectMany(child => Tree(child, visibleOnly)));
        }

        private static void Show(string file)
        {
            _shownInputs = new List<InputView>();
            var page = CurrentPage();
            Print("page: " + OneLine(page.Title));
            PrintViews(page);
            foreach (var messageBox in MessageBoxes())
            {
                Print("-- message box --");
                PrintViews(messageBox);
            }
            var surface = Tree(page, false).OfType<SKCanvasView>().FirstOrDefault()?.Surface;
            if (surface == null)
            {
                Print("no canvas image");
                return;
            }
            using (var image = surface.Snapshot())
            using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
            {
                File.WriteAllBytes(file, data.ToArray());
            }
            Print("wrote " + file);
        }

        private static void PrintViews(Element root)
        {
            foreach (var element in Tree(root, true).ToList())
            {
                switch (element)
                {
                    case Label label:
                        Print("label: " + OneLine(label.Text));
                        break;
                    case Button button:
                        Print("button: " + OneLine(button.Text));
                        break;
                    case InputView input:
                        _shownInputs.Add(input);
                        Print($"{(input is Entry ? "entry" : "editor")} {_shownInputs.Count}: {OneLine(input.Text)}");
                        break;
                    case WebView webView:
                        Print("web: " + webView.Source?.ShownText);
                        break;
                }
            }
        }

        private static void Tap(string text)
        {
            foreach (var root in MessageBoxes().Reverse().Append(CurrentPage()))
            {
                foreach (var element in Tree(root, true).Reverse())
                {
                    var command = TapCommand(element, text);
                    if (command != null)
                    {
                        Print("tapped " + text);
                        // Only the command runs, with a null parameter. A tap on a Xamarin.Forms
                        // Button also raises Clicked and passes CommandParameter, and a
                        // TapGestureRecognizer raises Tapped and passes its CommandParameter, so
                        // Clicked and Tapped handlers never run here.
                        command.Execute(null);
                        return;
                    }
                }
            }
            Print("no such button: " + text);
        }

        // The command that tapping the element runs, if it is an enabled button or tappable label showing the text.
        private static ICommand TapCommand(Element element, string text)
        {
            ICommand command = null;
            if (element is Button button && OneLine(button.Text).Trim() == text)
            {
                command = button.Command;
            }
            else if (element is Label label && OneLine(label.Text).Trim() == text)
            {
                var holder = (View)label;
                while (holder != null && holder.GestureRecognizers.Count == 0)
                {
                    holder = holder.Parent as View;
                }
                command = holder?.GestureRecognizers[0].Command;
            }
            for (var ancestor = element; command != null && ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor is VisualElement { IsEnabled: false })
                {
                    return null;
                }
            }
            return command != null && command.CanExecute(null) ? command : null;
        }
    }
}
