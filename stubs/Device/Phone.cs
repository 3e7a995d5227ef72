// Stand-in for the phone: does for the app what Android and Xamarin.Forms' Android platform do, and no more.
// A main-thread queue, the page shown as text, typed commands, alerts and action sheets answered from the keyboard,
// and a WebView that loads its addresses through this machine's network (HTTPS_PROXY, SSL_CERT_FILE).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace RenraLio.Phone
{
    public class Phone : SynchronizationContext, IPlatformServices, ISystemResourcesProvider, INotificationManager
    {
        const string AssetBaseUrl = "file:///android_asset/";
        static readonly HttpClient network = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        int operations;
        Thread mainThread;
        object pending;
        WebView shown;
        string shownUrl, shownHtml;
        bool fromRenderer;
        readonly Stack<string> history = new Stack<string>();

        public event EventHandler NotificationReceived;

        public static void Main(string[] args)
        {
            var phone = new Phone();
            phone.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
            string line;
            while ((line = Console.ReadLine()) != null)
                phone.Run(line);
        }

        public Phone()
        {
            Device.PlatformServices = this;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(this);
            DependencyService.RegisterSingleton<INotificationManager>(this);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => pending = alert);
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, sheet) => pending = sheet);
        }

        public void Start(int shallNavigate) => Run(() =>
        {
            var app = new App(shallNavigate);
            // Android's platform starts anew with a new MainPage: the modal pages go.
            app.PropertyChanging += (s, e) =>
            {
                while (e.PropertyName == nameof(Application.MainPage) && app.MainPage.Navigation.ModalStack.Count > 0)
                    app.MainPage.Navigation.PopModalAsync();
            };
        });

        public void Run(string line) => Run(() => Command(line));

        public static Page Page
        {
            get
            {
                var modals = Application.Current.MainPage.Navigation.ModalStack;
                return modals.Count > 0 ? modals.Last() : Application.Current.MainPage;
            }
        }

        // Runs the action on the main thread, then all that it sets going, then shows the screen.
        void Run(Action action)
        {
            var previous = Current;
            SetSynchronizationContext(this);
            mainThread = Thread.CurrentThread;
            try
            {
                queue.Add(action);
                for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end;)
                {
                    if (queue.TryTake(out var next, 10))
                        next();
                    else if ((pending != null || operations == 0) && !Render())
                        break;
                }
                Console.WriteLine(Screen());
                Console.Write("> ");
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
        }

        // What a renderer does for the page shown: enables it, and loads a WebView that it shows for the first time.
        // A WebView no longer shown loads nothing.
        bool Render()
        {
            Page.IsPlatformEnabled = true;
            var webView = Visible(Page).OfType<WebView>().FirstOrDefault();
            if (webView == shown)
                return false;
            shown = webView;
            shownUrl = shownHtml = null;
            history.Clear();
            if (webView == null)
                return false;
            webView.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == WebView.SourceProperty.PropertyName && !fromRenderer)
                    queue.Add(() => Load(webView));
            };
            ((IWebViewController)webView).GoBackRequested += (s, e) => queue.Add(() =>
            {
                history.Pop();
                Navigate(history.Pop(), WebNavigationEvent.Back);
            });
            queue.Add(() => Load(webView));
            return true;
        }

        void Load(WebView webView)
        {
            if (webView != shown)
                return;
            if (webView.Source is HtmlWebViewSource html)
            {
                shownUrl = AssetBaseUrl;
                shownHtml = html.Html;
            }
            else
                Navigate(((UrlWebViewSource)webView.Source).Url, WebNavigationEvent.NewPage);
        }

        void Navigate(string url, WebNavigationEvent navigationEvent)
        {
            var controller = (IWebViewController)shown;
            var source = new UrlWebViewSource { Url = url };
            if (navigationEvent != WebNavigationEvent.Back)
            {
                var navigating = new WebNavigatingEventArgs(navigationEvent, source, url);
                controller.SendNavigating(navigating);
                if (navigating.Cancel)
                    return;
            }
            string page = null;
            try
            {
                // A page loads only while this stub's NetworkAccess is Internet and otherwise
                // fails; Android's WebView does not consult Xamarin.Essentials before it loads.
                if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                    page = network.GetAsync(url).Result.Content.ReadAsStringAsync().Result;
            }
            catch (Exception)
            {
            }
            if (page != null)
            {
                shownUrl = url;
                shownHtml = page;
                history.Push(url);
                fromRenderer = true;
                ((IElementController)shown).SetValueFromRenderer(WebView.SourceProperty, source);
                fromRenderer = false;
                controller.CanGoBack = history.Count > 1;
            }
            controller.SendNavigated(new WebNavigatedEventArgs(navigationEvent, source, url, page != null ? WebNavigationResult.Success : WebNavigationResult.Failure));
        }

        List<string> Links() => shownHtml == null ? new List<string>() : Regex.Matches(shownHtml, "href\\s*=\\s*[\"']([^\"']*)[\"']")
            .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).Select(href => Uri.TryCreate(new Uri(shownUrl), href, out var uri) ? uri.OriginalString : href).ToList();

        void Command(string line)
        {
            if (pending is AlertArguments alert)
            {
                pending = null;
                alert.SetResult(string.Equals(line, alert.Accept, StringComparison.OrdinalIgnoreCase));
                return;
            }
            if (pending is ActionSheetArguments sheet)
            {
                pending = null;
                var buttons = sheet.Buttons.ToList();
                sheet.SetResult(int.TryParse(line, out var number) && number > 0 && number <= buttons.Count ? buttons[number - 1] : line);
                return;
            }
            var words = line.Split(new[] { ' ' }, 2);
            var argument = words.Length > 1 ? words[1] : "";
            try
            {
                switch (words[0])
                {
                    case "type": Visible(Page).OfType<Entry>().First().Text = argument; break;
                    case "tap": ((IButtonController)Visible(Page).OfType<Button>().First(b => b.Text == argument)).SendClicked(); break;
                    case "link": Navigate(Links()[int.Parse(argument) - 1], WebNavigationEvent.NewPage); break;
                    case "back": Page.SendBackButtonPressed(); break;
                    case "network": Connectivity.NetworkAccess = argument == "off" ? NetworkAccess.None : NetworkAccess.Internet; break;
                    case "notify":
                        var parts = argument.Split('|');
                        NotificationReceived?.Invoke(this, new NotificationEventArgs { Title = parts[0], Message = parts.Length > 1 ? parts[1] : "" });
                        break;
                    case "quit": Environment.Exit(0); break;
                    default: Console.WriteLine("commands: type TEXT | tap BUTTON | link N | back | network off | network on | notify TITLE|MESSAGE | quit"); break;
                }
            }
            catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is ArgumentException)
            {
                Console.WriteLine("no such thing on the screen: " + line);
            }
        }

        static IEnumerable<Element> Visible(Element element) => element is VisualElement view && !view.IsVisible
            ? Enumerable.Empty<Element>()
            : new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Visible));

        string Screen()
        {
            if (pending is AlertArguments alert)
                return $"ALERT {alert.Title}: {alert.Message} [{string.Join("/", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}]";
            if (pending is ActionSheetArguments sheet)
                return $"CHOOSE {sheet.Title} [{string.Join("/", new[] { sheet.Cancel }.Concat(sheet.Buttons))}]";
            var lines = new List<string> { "=== " + Page.GetType().Name };
            foreach (var element in Visible(Page))
            {
                if (element is Label label) lines.Add(label.Text);
                if (element is Entry entry) lines.Add("[entry] " + entry.Text);
                if (element is Button button) lines.Add("[button] " + button.Text);
                if (element is WebView webView && webView == shown && shownHtml != null)
                {
                    lines.Add("[web] " + (shownUrl == AssetBaseUrl ? "" : shownUrl));
                    lines.Add(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(shownHtml, "<(style|script).*?</\\1>|<[^>]*>", " ", RegexOptions.Singleline), "\\s+", " ")).Trim());
                    lines.AddRange(Links().Select((link, i) => $"[link {i + 1}] {link}"));
                }
            }
            return string.Join(Environment.NewLine, lines);
        }

        public void ScheduleNotification(string title, string message) => Console.WriteLine($"NOTIFICATION {title}: {message}");

        /// <summary>
        /// Posted work waits in the queue and runs only while Run is draining it; Android's main
        /// looper runs posted work whenever it arrives.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state) => queue.Add(() => callback(state));

        public override void Send(SendOrPostCallback callback, object state) => callback(state);

        public override void OperationStarted() => Interlocked.Increment(ref operations);

        public override void OperationCompleted() => Interlocked.Decrement(ref operations);

        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;

        public string RuntimePlatform => "StandInPhone";

        /// <summary>
        /// Always Unspecified here, whereas on Android the requested theme follows the system's
        /// dark-mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action) => queue.Add(action);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        /// <summary>
        /// Every named size gives 14 here, unlike Xamarin.Forms on Android, which gives each
        /// NamedSize its own font size.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        public Color GetNamedColor(string name) => Color.Default;

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        /// <summary>
        /// From here down these services throw NotSupportedException, whereas Xamarin.Forms on
        /// Android implements them; Device.StartTimer, for one, runs its callback on a timer there.
        /// </summary>
        public Ticker CreateTicker() => throw new NotSupportedException();

        public string GetHash(string input) => throw new NotSupportedException();

        public string GetMD5Hash(string input) => throw new NotSupportedException();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => throw new NotSupportedException();

        public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();

        public void QuitApplication() => throw new NotSupportedException();

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
    }
}
