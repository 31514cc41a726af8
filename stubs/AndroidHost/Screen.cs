// Part of the start (stubs/AndroidHost): the screen and the touch. It does for the Forms pages
// what Xamarin.Forms' Android renderers do (the pages are laid out at the screen size, appear and
// disappear, and each Frame gets its registered renderer), prints what a user sees, and hands a
// touch to the topmost control under it that reacts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Android.App;
using Android.OS;
using OxyPlot.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace StandIns.AndroidHost
{
    class Screen
    {
        /// <summary>One visible element with its place on the screen; a list row has Row set.</summary>
        class Node
        {
            public VisualElement Element;
            public Rectangle Bounds;
            public Node Parent;
            public Cell Cell;
            public int Row = -1;
            public int Index;
            public int End;
        }

        readonly Activity activity;
        readonly Handler main = new Handler(Looper.MainLooper);
        readonly ConditionalWeakTable<Frame, FrameRenderer> renderers = new ConditionalWeakTable<Frame, FrameRenderer>();
        readonly Size size = Device.Info.ScaledScreenSize;
        List<Page> shown = new List<Page>();
        List<Node> nodes = new List<Node>();

        public Screen(Activity activity)
        {
            this.activity = activity;
            // The pages are brought up to date by polling every 100 ms on the main looper, whereas
            // Xamarin.Forms' Android renderers react to each property change as it happens.
            main.PostDelayed(Tick, 100);
        }

        void Tick()
        {
            Refresh();
            main.PostDelayed(Tick, 100);
        }

        static Page Root => Xamarin.Forms.Application.Current?.MainPage;

        /// <summary>
        /// What the renderers would do since the last look: every element is platform-enabled,
        /// each Frame gets its renderer, the pages are laid out at the screen size, and the pages
        /// that came into or left view get Appearing and Disappearing.
        /// </summary>
        public void Refresh()
        {
            var root = Root;
            if (root == null)
                return;
            Enable(root);
            if (root.Bounds != new Rectangle(Point.Zero, size))
                root.Layout(new Rectangle(Point.Zero, size));
            var chain = new List<Page>();
            for (Page page = root; page != null; page = (page as IPageContainer<Page>)?.CurrentPage)
                chain.Add(page);
            foreach (var page in shown.AsEnumerable().Reverse().Where(p => !chain.Contains(p)))
                page.SendDisappearing();
            foreach (var page in chain.Where(p => !shown.Contains(p)))
                page.SendAppearing();
            shown = chain;
        }

        void Enable(Element element)
        {
            if (element is VisualElement visual && !visual.IsPlatformEnabled)
                visual.IsPlatformEnabled = true;
            // Only a Frame gets a native renderer here, and only when one is registered for its
            // type; on Android, Xamarin.Forms gives every visual element a renderer.
            if (element is Frame frame && !renderers.TryGetValue(frame, out _))
            {
                var type = Registrar.Registered.GetHandlerType(frame.GetType());
                if (type != null && typeof(FrameRenderer).IsAssignableFrom(type))
                {
                    var renderer = (FrameRenderer)Activator.CreateInstance(type, activity);
                    renderers.Add(frame, renderer);
                    renderer.SetElement(frame);
                }
            }
            foreach (var child in Children(element))
                Enable(child);
        }

        static IEnumerable<Element> Children(Element element)
        {
            if (element is ListView list)
                return list.TemplatedItems.Cast<Cell>().Select(c => (c as ViewCell)?.View).Where(v => v != null);
            return ((IElementController)element).LogicalChildren;
        }

        /// <summary>The page in view: the current page of each container.</summary>
        static Page Shown()
        {
            Page page = Root;
            while (page is IPageContainer<Page> container && container.CurrentPage != null)
                page = container.CurrentPage;
            return page;
        }

        void Collect()
        {
            nodes = new List<Node>();
            var page = Shown();
            Add(page, null, Point.Zero);
        }

        void Add(VisualElement element, Node parent, Point origin)
        {
            if (!element.IsVisible || element.Opacity <= 0)
                return;
            var bounds = element.Bounds;
            var node = new Node
            {
                Element = element,
                Parent = parent,
                Index = nodes.Count,
                Bounds = new Rectangle(origin.X + bounds.X + element.TranslationX, origin.Y + bounds.Y + element.TranslationY, bounds.Width, bounds.Height),
            };
            if (element is Page)
                node.Bounds = new Rectangle(Point.Zero, size);
            nodes.Add(node);
            if (element is ListView list)
                AddRows(list, node);
            else if (!(element is Page) || element is ContentPage)
            {
                foreach (var child in ((IElementController)element).LogicalChildren.OfType<VisualElement>())
                    Add(child, node, node.Bounds.Location);
            }
            node.End = nodes.Count;
        }

        /// <summary>A list's rows, one under the other, each laid out at the list's width.</summary>
        void AddRows(ListView list, Node node)
        {
            double y = 0, width = node.Bounds.Width;
            int row = 0;
            foreach (Cell cell in list.TemplatedItems)
            {
                var view = (cell as ViewCell)?.View;
                double height = cell.Height > 0 ? cell.Height : list.RowHeight > 0 ? list.RowHeight
                    : view != null && list.HasUnevenRows ? view.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height : 48;
                var rowNode = new Node { Element = list, Parent = node, Cell = cell, Row = row++, Index = nodes.Count, Bounds = new Rectangle(node.Bounds.X, node.Bounds.Y + y, width, height) };
                nodes.Add(rowNode);
                if (view != null)
                {
                    if (view.Bounds != new Rectangle(0, y, width, height))
                        view.Layout(new Rectangle(0, y, width, height));
                    Add(view, rowNode, node.Bounds.Location);
                }
                rowNode.End = nodes.Count;
                y += height;
            }
        }

        static bool Solid(VisualElement element) => !element.BackgroundColor.IsDefault && element.BackgroundColor.A >= 0.5 && !(element is Page);

        /// <summary>Whether something drawn later with a solid background hides the node's centre.</summary>
        bool Covered(Node node)
        {
            var centre = node.Bounds.Center;
            for (int i = node.End; i < nodes.Count; i++)
            {
                if (Solid(nodes[i].Element) && nodes[i].Row < 0 && nodes[i].Bounds.Contains(centre))
                    return true;
            }
            return false;
        }

        /// <summary>What the node shows, as one piece of a screen line, or null.</summary>
        static string Describe(Node node)
        {
            if (node.Row >= 0)
                return null;
            switch (node.Element)
            {
                case Label label:
                    string text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                    if (string.IsNullOrWhiteSpace(text))
                        return null;
                    return label.TextDecorations.HasFlag(TextDecorations.Underline) ? "_" + text.Trim() + "_" : text.Trim();
                case Button button:
                    return "[" + (string.IsNullOrEmpty(button.Text) ? FileName(button.ImageSource) : button.Text) + "]";
                case ImageButton imageButton:
                    return "[" + FileName(imageButton.Source) + "]";
                case Image image:
                    string file = FileName(image.Source);
                    return file == null ? null : "(" + file + ")";
                case Switch toggle:
                    return toggle.IsToggled ? "<on>" : "<off>";
                case CheckBox check:
                    return check.IsChecked ? "[x]" : "[ ]";
                case TimePicker picker:
                    return "time " + picker.Time.ToString(@"hh\:mm");
                case ActivityIndicator busy:
                    return busy.IsRunning ? "(busy)" : null;
                case WebView web:
                    return WebText(web);
                case PlotView plot when plot.Model != null:
                    return "plot: " + (plot.Model.Series.Count == 0 ? "empty" : string.Join(", ", plot.Model.Series.Select(Points)));
            }
            return null;
        }

        static string Points(OxyPlot.Series.Series series)
        {
            int count = series is OxyPlot.Series.DataPointSeries points ? points.Points.Count + (points.ItemsSource?.Cast<object>().Count() ?? 0) : 0;
            return (string.IsNullOrEmpty(series.Title) ? series.GetType().Name : series.Title) + " " + count + " pts";
        }

        static string FileName(ImageSource source) => source is FileImageSource file ? file.File : source is StreamImageSource ? "picture" : null;

        static readonly Regex Link = new Regex("<a\\s[^>]*href\\s*=\\s*[\"']([^\"']*)[\"'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        static readonly Regex StyleSheet = new Regex("<link\\s[^>]*href\\s*=\\s*[\"']([^\"']*\\.css)[\"']", RegexOptions.IgnoreCase);

        /// <summary>A web view's text without tags; links as [text]; the stylesheet that colours it first.</summary>
        static string WebText(WebView web)
        {
            if (web.Source is UrlWebViewSource url)
                return "web: " + url.Url;
            string html = (web.Source as HtmlWebViewSource)?.Html;
            if (string.IsNullOrEmpty(html))
                return null;
            var sheet = StyleSheet.Match(html);
            html = Regex.Replace(html, "<(head|style|script)[^>]*>.*?</\\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            html = Link.Replace(html, m => "[" + m.Groups[2].Value + "]");
            html = Regex.Replace(html, "<(br|/p|/h\\d|/li|/div)[^>]*>", "\n", RegexOptions.IgnoreCase);
            html = System.Net.WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", ""));
            var lines = html.Split('\n').Select(l => Regex.Replace(l, "\\s+", " ").Trim()).Where(l => l.Length > 0);
            return (sheet.Success ? "style: " + sheet.Groups[1].Value + "\n" : "") + string.Join("\n", lines);
        }

        /// <summary>Prints the page in view: title, tabs, toolbar, then each visible thing, line by line.</summary>
        public void Print(TextWriter output)
        {
            Collect();
            var page = Shown();
            var navigation = page.Parent as NavigationPage;
            string title = !string.IsNullOrEmpty(page.Title) ? page.Title : !string.IsNullOrEmpty(navigation?.Title) ? navigation.Title : page.GetType().Name;
            output.WriteLine("=== " + title + " ===");
            if (Root is TabbedPage tabs)
                output.WriteLine("tabs: " + string.Join(" | ", tabs.Children.Select((p, i) => i + " " + p.Title + (p == tabs.CurrentPage ? " *" : ""))));
            var toolbar = ToolbarItems(page).Select(t => "[" + (string.IsNullOrEmpty(t.Text) ? FileName(t.IconImageSource) : t.Text) + "]").ToList();
            if (toolbar.Count > 0)
                output.WriteLine("toolbar: " + string.Join(" ", toolbar));
            var pieces = Visible();
            var line = new List<string>();
            double lineY = double.NaN;
            foreach (var piece in pieces)
            {
                if (line.Count > 0 && Math.Abs(piece.Node.Bounds.Center.Y - lineY) > 8)
                {
                    output.WriteLine(string.Join("  ", line));
                    line.Clear();
                }
                if (line.Count == 0)
                    lineY = piece.Node.Bounds.Center.Y;
                line.Add(piece.Text);
            }
            if (line.Count > 0)
                output.WriteLine(string.Join("  ", line));
        }

        /// <summary>Each node that shows something and is not hidden, in reading order.</summary>
        List<(Node Node, string Text)> Visible() => nodes.Select(n => (Node: n, Text: Describe(n))).Where(p => p.Text != null && !Covered(p.Node))
            .OrderBy(p => Math.Round(p.Node.Bounds.Center.Y)).ThenBy(p => p.Node.Bounds.X).ToList();

        static IEnumerable<ToolbarItem> ToolbarItems(Page page)
        {
            for (Element element = page; element is Page p; element = element.Parent)
                foreach (var item in p.ToolbarItems)
                    yield return item;
        }

        /// <summary>
        /// The visible node whose text (or picture file name) is TEXT, else the first that
        /// contains it; "TEXT#N" takes the Nth.
        /// </summary>
        Node Find(string text)
        {
            Collect();
            int nth = 1;
            var hash = Regex.Match(text, "^(.*)#(\\d+)$");
            if (hash.Success)
            {
                text = hash.Groups[1].Value;
                nth = int.Parse(hash.Groups[2].Value);
            }
            var visible = Visible();
            string Bare(string t) => t.Trim('[', ']', '(', ')', '_', ' ');
            var matches = visible.Where(p => Bare(p.Text) == text || p.Text == text).ToList();
            if (matches.Count == 0)
                matches = visible.Where(p => p.Text.Contains(text)).ToList();
            return matches.Count >= nth ? matches[nth - 1].Node : null;
        }

        /// <summary>
        /// Hands a touch at the point to the topmost control under it that reacts, as Android
        /// does: what does not take it lets it through to what lies beneath, and a solid
        /// background stops it.
        /// </summary>
        bool Dispatch(Point point, Func<Node, bool> reacts)
        {
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                var node = nodes[i];
                if (!node.Bounds.Contains(point) || !Reachable(node))
                    continue;
                if (reacts(node))
                    return true;
                if (Solid(node.Element) && node.Row < 0)
                    return false;
            }
            return false;
        }

        static bool Reachable(Node node)
        {
            for (var n = node; n != null; n = n.Parent)
            {
                if (!n.Element.IsEnabled || (n.Element.InputTransparent && (n == node || n.Element is Layout layout && layout.CascadeInputTransparent)))
                    return false;
            }
            return true;
        }

        public string Tap(string text)
        {
            var toolbarItem = ToolbarItems(Shown()).FirstOrDefault(t => t.IsEnabled && (t.Text == text || FileName(t.IconImageSource) == text));
            if (toolbarItem != null)
            {
                ((IMenuItemController)toolbarItem).Activate();
                return null;
            }
            var node = Find(text);
            if (node == null)
                return "tap: nothing visible shows " + text;
            if (node.Element is WebView web && FollowLink(web, text))
                return null;
            return Dispatch(node.Bounds.Center, TapOn) ? null : "tap: nothing there reacts to a tap";
        }

        static bool TapOn(Node node)
        {
            if (node.Row >= 0)
            {
                ((ListView)node.Element).NotifyRowTapped(node.Row, node.Cell);
                return true;
            }
            switch (node.Element)
            {
                case Button button:
                    button.SendClicked();
                    return true;
                case ImageButton imageButton:
                    imageButton.SendClicked();
                    return true;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return true;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return true;
                case TimePicker _:
                    // A tap only focuses the picker; on Android the picker's renderer opens a time
                    // dialog, and SetTime stands in for the choice made there.
                    node.Element.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                    return true;
                case View view:
                    var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired <= 1).ToList();
                    foreach (var tap in taps)
                        tap.SendTapped(view);
                    return taps.Count > 0;
            }
            return false;
        }

        /// <summary>A tap on a link of a web view: the page may take the navigation over.</summary>
        static bool FollowLink(WebView web, string text)
        {
            string html = (web.Source as HtmlWebViewSource)?.Html ?? "";
            var link = Link.Matches(html).Cast<Match>().FirstOrDefault(m => Regex.Replace(m.Groups[2].Value, "<[^>]+>", "").Trim() == text);
            if (link == null)
                return false;
            string url = link.Groups[1].Value;
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            ((IWebViewController)web).SendNavigating(args);
            if (!args.Cancel)
                web.Source = new UrlWebViewSource { Url = url };
            return true;
        }

        /// <summary>
        /// A swipe or drag on what shows TEXT: the topmost view under it with a recognizer of that
        /// kind gets it.
        /// </summary>
        string Gesture<T>(string verb, string text, Func<T, bool> wants, Action<View, T> send) where T : GestureRecognizer
        {
            var node = Find(text);
            if (node == null)
                return verb + ": nothing visible shows " + text;
            bool taken = Dispatch(node.Bounds.Center, n =>
            {
                if (!(n.Element is View view) || n.Row >= 0)
                    return false;
                var recognizers = view.GestureRecognizers.OfType<T>().Where(wants).ToList();
                foreach (var recognizer in recognizers)
                    send(view, recognizer);
                return recognizers.Count > 0;
            });
            return taken ? null : verb + ": nothing there reacts to it";
        }

        /// <summary>
        /// The swipe goes straight to each recognizer whose Direction includes it, with no finger
        /// travel, so the recognizer's Threshold is never checked as it is for a real swipe.
        /// </summary>
        public string Swipe(string text, SwipeDirection direction) =>
            Gesture<SwipeGestureRecognizer>("swipe", text, swipe => swipe.Direction.HasFlag(direction), (view, swipe) => swipe.SendSwiped(view, direction));

        public string Drag(string text, double dx) => Gesture<PanGestureRecognizer>("drag", text, pan => true, (view, pan) =>
        {
            // The drag is five equal horizontal steps sent at once, ending at dx with no vertical
            // move, whereas a real pan follows the finger over time.
            pan.SendPanStarted(view, 1);
            for (int step = 1; step <= 5; step++)
                pan.SendPan(view, dx * step / 5, 0, 1);
            pan.SendPanCompleted(view, 1);
        });

        /// <summary>Sets the visible time picker, then it loses focus, as when its dialog closes.</summary>
        public string SetTime(TimeSpan time)
        {
            Collect();
            var picker = nodes.Where(n => n.Element is TimePicker && !Covered(n)).Select(n => (TimePicker)n.Element).FirstOrDefault();
            if (picker == null)
                return "time: no time picker is visible";
            picker.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            picker.Time = time;
            picker.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            return null;
        }

        public string Tab(int index)
        {
            if (!(Root is TabbedPage tabs) || index < 0 || index >= tabs.Children.Count)
                return "tab: there is no tab " + index;
            tabs.CurrentPage = tabs.Children[index];
            Refresh();
            return null;
        }
    }
}
