// Stand-in for what Android and a Xamarin.Forms renderer do for the app on a phone: one main
// thread with its SynchronizationContext, the platform services Forms needs, a Ticker, activities,
// pages made visible (IsPlatformEnabled, Appearing/Disappearing), modal pages, alerts, and the
// renderers that the app exports. The text screen (Screen.cs) shows the result and takes input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public static partial class Host
    {
        static MainLoop loop;
        static List<Page> shownPages = new List<Page>();
        static readonly Dictionary<Type, Type> renderers = new Dictionary<Type, Type>();
        static readonly Dictionary<VisualElement, IVisualElementRenderer> created = new Dictionary<VisualElement, IVisualElementRenderer>();
        internal static readonly List<AlertArguments> Alerts = new List<AlertArguments>();
        internal static readonly List<Page> ModalStack = new List<Page>();

        /// <summary>Where the screen is printed when it changes; null prints nothing.</summary>
        public static TextWriter Output { get; set; }

        /// <summary>Exceptions the app left unhandled on the main thread (a phone would crash).</summary>
        public static List<Exception> Crashes { get; } = new List<Exception>();

        /// <summary>Starts the app as Android does: the activity marked MainLauncher in that assembly.</summary>
        public static void Launch(Assembly droid)
        {
            var launcher = droid.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Stop();
            // On a phone SpecialFolder.Personal is the app's own folder; here it is $HOME.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Environment.GetEnvironmentVariable("HOME"));
            Alerts.Clear();
            lastAlertCount = 0;
            ModalStack.Clear();
            shownPages = new List<Page>();
            created.Clear();
            webPages.Clear();
            focusable.Clear();
            OpenPicker = null;
            Application.Current = null;
            loop = new MainLoop();
            loop.Post(_ => StartActivity(launcher), null);
        }

        /// <summary>Ends the app and its main thread.</summary>
        public static void Stop()
        {
            if (loop == null)
                return;
            var old = loop;
            old.Send(_ => Application.Current?.SendSleep(), null);
            old.Complete();
            loop = null;
        }

        internal static void StartActivity(Type type)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Create();
            activity.Resume();
        }

        internal static void InitForms()
        {
            Device.PlatformServices = new PlatformServices();
            Device.Info = new HostDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            Ticker.SetDefault(new HostTicker());
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var attribute in assembly.CustomAttributes.Where(a => a.AttributeType == typeof(ExportRendererAttribute)))
                    renderers[(Type)attribute.ConstructorArguments[0].Value] = (Type)attribute.ConstructorArguments[1].Value;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(typeof(Host), Page.AlertSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Host), Page.AlertSignalName, (page, alert) => Alerts.Add(alert));
        }

        internal static void LoadApplication(Application application)
        {
            application.NavigationProxy.Inner = new ModalNavigation();
            application.SendStart();
        }

        /// <summary>Runs on the main thread after each piece of work: shows the page now visible.</summary>
        static void AfterWork()
        {
            var visible = VisiblePages();
            if (!visible.SequenceEqual(shownPages))
            {
                foreach (var page in Enumerable.Reverse(shownPages).Where(p => !visible.Contains(p)))
                    page.SendDisappearing();
                var appearing = visible.Where(p => !shownPages.Contains(p)).ToList();
                shownPages = visible;
                foreach (var page in appearing)
                {
                    page.IsPlatformEnabled = true;
                    page.SendAppearing();
                }
                Print();
            }
            CreateRenderers();
            LoadWebViews();
            TakeFocusRequests();
            if (Alerts.Count != lastAlertCount)
            {
                if (Alerts.Count > lastAlertCount)
                    Print();
                lastAlertCount = Alerts.Count;
            }
        }

        static int lastAlertCount;

        /// <summary>The chain of pages shown now, outermost first: the top modal page, or MainPage and its current page.</summary>
        internal static List<Page> VisiblePages()
        {
            var pages = new List<Page>();
            var page = ModalStack.LastOrDefault() ?? Application.Current?.MainPage;
            while (page != null)
            {
                pages.Add(page);
                page = (page as NavigationPage)?.CurrentPage;
            }
            return pages;
        }

        /// <summary>Gives each visible element whose type has an exported renderer its renderer and a size.</summary>
        static void CreateRenderers()
        {
            var page = shownPages.LastOrDefault();
            if (page == null || renderers.Count == 0)
                return;
            foreach (var element in Screen.Visible(page).OfType<VisualElement>())
            {
                if (created.ContainsKey(element) || !renderers.TryGetValue(element.GetType(), out var type))
                    continue;
                var renderer = (IVisualElementRenderer)Activator.CreateInstance(type, global::Android.App.Application.Context);
                created[element] = renderer;
                renderer.SetElement(element);
                renderer.View?.Layout(RendererWidth, RendererHeight);
            }
        }

        static readonly HashSet<VisualElement> focusable = new HashSet<VisualElement>();

        /// <summary>The picker whose dialog is open: a focused picker shows its items.</summary>
        internal static Picker OpenPicker { get; private set; }

        /// <summary>Answers Focus() and Unfocus() of every element of the page, as a renderer does.</summary>
        static void TakeFocusRequests()
        {
            var page = shownPages.LastOrDefault();
            if (page == null)
                return;
            foreach (var element in Descendants(page).OfType<VisualElement>().Where(focusable.Add))
                element.FocusChangeRequested += (sender, request) =>
                {
                    ((IVisualElementController)element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, request.Focus);
                    request.Result = true;
                    if (element is Picker picker)
                        OpenPicker = request.Focus ? picker : null;
                };
        }

        static IEnumerable<Element> Descendants(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.Concat(element is ContentPage page && page.Content != null ? new[] { page.Content } : new Element[0]).Distinct().SelectMany(Descendants));

        static readonly Dictionary<WebView, string> webPages = new Dictionary<WebView, string>();
        static readonly HttpClient http = new HttpClient();

        /// <summary>Loads the source of each visible web view once, and raises Navigated as a renderer does.</summary>
        static void LoadWebViews()
        {
            var page = shownPages.LastOrDefault();
            if (page == null)
                return;
            foreach (var web in Screen.Visible(page).OfType<WebView>().Where(w => !webPages.ContainsKey(w) && w.Source is UrlWebViewSource))
            {
                string url = ((UrlWebViewSource)web.Source).Url;
                webPages[web] = url + " | loading";
                Task.Run(async () =>
                {
                    var result = WebNavigationResult.Success;
                    string shown;
                    try
                    {
                        var response = await http.GetAsync(url);
                        var html = await response.Content.ReadAsStringAsync();
                        var title = System.Text.RegularExpressions.Regex.Match(html, "<title>(.*?)</title>", System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value.Trim();
                        shown = url + " | " + (int)response.StatusCode + " " + response.ReasonPhrase + " | " + title;
                    }
                    catch (Exception e)
                    {
                        result = WebNavigationResult.Failure;
                        shown = url + " | " + e.Message;
                    }
                    Post(() =>
                    {
                        webPages[web] = shown;
                        ((IWebViewController)web).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, web.Source, url, result));
                    });
                });
            }
        }

        internal static string WebPage(WebView web) => webPages.TryGetValue(web, out var shown) ? shown : "";

        /// <summary>
        /// Each renderer view is laid out once at this fixed size in this stub. Android instead
        /// lays the view out at the size Forms computes, and again whenever that size changes.
        /// </summary>
        internal const int RendererWidth = 360, RendererHeight = 480;

        internal static IVisualElementRenderer RendererOf(VisualElement element) => created.TryGetValue(element, out var r) ? r : null;

        /// <summary>How many times the screen was printed since the start.</summary>
        internal static int Printed;

        static void Print()
        {
            if (Output == null)
                return;
            Output.WriteLine(Screen.Render());
            Printed++;
        }

        /// <summary>Runs the function on the main thread and returns its result.</summary>
        public static T OnMainThread<T>(Func<T> function)
        {
            T result = default;
            loop.Send(_ => result = function(), null);
            return result;
        }

        internal static void Post(Action action) => loop?.Post(_ => action(), null);

        sealed class MainLoop : SynchronizationContext
        {
            readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
            public readonly Thread Thread;

            public MainLoop()
            {
                Thread = new Thread(Run) { IsBackground = true, Name = "main" };
                Thread.Start();
            }

            public void Complete() => queue.CompleteAdding();

            public override void Post(SendOrPostCallback d, object state)
            {
                try { queue.Add((d, state)); }
                catch (InvalidOperationException) { } // the app has ended
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == Thread)
                {
                    d(state);
                    return;
                }
                Exception error = null;
                using (var done = new ManualResetEventSlim())
                {
                    Post(_ =>
                    {
                        try { d(state); }
                        catch (Exception e) { error = e; }
                        finally { done.Set(); }
                    }, null);
                    if (!done.Wait(TimeSpan.FromSeconds(60)))
                        throw new TimeoutException("The main thread did not answer.");
                }
                if (error != null)
                    throw new InvalidOperationException(error.Message, error);
            }

            void Run()
            {
                SetSynchronizationContext(this);
                foreach (var (d, state) in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        d(state);
                        AfterWork();
                    }
                    catch (Exception e)
                    {
                        Crashes.Add(e);
                        Console.Error.WriteLine("[the app crashed here] " + e);
                    }
                }
            }

            internal bool IsMainThread => Thread.CurrentThread == Thread;
        }

        sealed class PlatformServices : IPlatformServices
        {
            static readonly HttpClient http = new HttpClient();

            public bool IsInvokeRequired => loop != null && !loop.IsMainThread;
            public string RuntimePlatform => Device.Android;
            /// <summary>
            /// Always Light in this stub, whereas Android reports the theme from the device's
            /// night-mode setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => Post(action);
            public Ticker CreateTicker() => new HostTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri);

            public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();

            /// <summary>
            /// Only prints the address to Output in this stub; Android opens the address in a
            /// browser activity.
            /// </summary>
            public void OpenUriAction(Uri uri) => Output?.WriteLine("[opens " + uri + " in the browser]");

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => Post(() =>
                {
                    if (!callback())
                        timer.Dispose();
                }), null, interval, interval);
            }

            public void QuitApplication() => Stop();

            /// <summary>
            /// Every view gets a fixed 100 by 40 here, whatever the constraints, unlike Android
            /// renderers, which measure their native view.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
        }

        sealed class HostTicker : Ticker
        {
            Timer timer;

            protected override void EnableTimer() => timer = new Timer(_ => Post(() => SendSignals()), null, 16, 16);

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        sealed class HostDeviceInfo : DeviceInfo
        {
            /// <summary>
            /// A fixed 1080 by 1920 screen at scale 3 in this stub, where a phone reports its own
            /// display metrics.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        sealed class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// Returns an empty dictionary here, so the system text styles that Android's provider
            /// supplies are absent.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>Application.Properties kept in a folder under $HOME.</summary>
        sealed class IsolatedStorage : IIsolatedStorageFile
        {
            static string Full(string path) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".isolated", path);

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }
        }

        /// <summary>The modal pages above MainPage, as the platform keeps them.</summary>
        sealed class ModalNavigation : INavigation
        {
            public IReadOnlyList<Page> ModalStack => Host.ModalStack;
            public IReadOnlyList<Page> NavigationStack => new Page[0];

            public Task PushModalAsync(Page page) => PushModalAsync(page, true);

            /// <summary>
            /// The animated flag is ignored and the returned task is already complete, while
            /// Android animates an animated push.
            /// </summary>
            public Task PushModalAsync(Page page, bool animated)
            {
                // As on Android, the page below disappears before the push completes.
                foreach (var below in Enumerable.Reverse(VisiblePages()))
                    below.SendDisappearing();
                ((NavigationProxy)page.Navigation).Inner = this;
                page.Parent = Application.Current;
                Host.ModalStack.Add(page);
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            /// <summary>
            /// The animated flag is ignored here too; the page is removed at once, with no
            /// animation as on Android.
            /// </summary>
            public Task<Page> PopModalAsync(bool animated)
            {
                var page = Host.ModalStack.Last();
                page.SendDisappearing();
                Host.ModalStack.Remove(page);
                return Task.FromResult(page);
            }

            public void InsertPageBefore(Page page, Page before) => throw new NotSupportedException();
            public Task<Page> PopAsync() => throw new NotSupportedException();
            public Task<Page> PopAsync(bool animated) => throw new NotSupportedException();
            public Task PopToRootAsync() => throw new NotSupportedException();
            public Task PopToRootAsync(bool animated) => throw new NotSupportedException();
            public Task PushAsync(Page page) => throw new NotSupportedException();
            public Task PushAsync(Page page, bool animated) => throw new NotSupportedException();
            public void RemovePage(Page page) => throw new NotSupportedException();
        }
    }
}
