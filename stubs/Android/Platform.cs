// Stand-in for Xamarin.Forms' Android platform services: one UI thread with its SynchronizationContext,
// named sizes, timers, a ticker for animations, and OpenUri printed as "open <uri>".
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class UiThread : SynchronizationContext
    {
        public static readonly UiThread Context = new UiThread();
        private static readonly BlockingCollection<Action> _Queue = new BlockingCollection<Action>();
        private static Thread _Thread;

        public static bool IsCurrent => Thread.CurrentThread == _Thread;

        public static void Start()
        {
            if (_Thread != null) return;
            _Thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            _Thread.Start();
        }

        private static void Loop()
        {
            SetSynchronizationContext(Context);
            while (true)
            {
                if (_Queue.TryTake(out Action work, 100))
                {
                    try { work(); }
                    catch (Exception ex) { Console.WriteLine("!! UI thread: " + ex); }
                }
                if (_Queue.Count == 0) Screen.Refresh();
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _Queue.Add(() => d(state));
        }

        /// <summary>
        /// Runs the function on the UI thread; false when the UI thread doesn't get to it in time.
        /// </summary>
        public static bool Run(Func<bool> f, TimeSpan timeout)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            int[] state = { 0 };
            _Queue.Add(() => { if (Interlocked.CompareExchange(ref state[0], 1, 0) == 0) done.SetResult(f()); });
            if (done.Task.Wait(timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout)) return done.Task.Result;
            return Interlocked.CompareExchange(ref state[0], 2, 0) != 0 && done.Task.Result;
        }
    }

    public class Platform : IPlatformServices
    {
        private static readonly HttpClient _Http = new HttpClient();

        public static void Init()
        {
            UiThread.Start();
            Device.PlatformServices = new Platform();
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        }

        public bool IsInvokeRequired => !UiThread.IsCurrent;
        /// <summary>
        /// Always Light here, whereas Forms on Android reads the device's night-mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => UiThread.Context.Post(_ => action(), null);
        public Ticker CreateTicker() => new UiTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => _Http.GetStreamAsync(uri, cancellationToken);
        /// <summary>
        /// Throws here, whereas Forms on Android returns an isolated-storage file for the app.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        /// <summary>
        /// Only prints the address, whereas Forms on Android starts an activity to view the URI.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("open " + uri);
        public void QuitApplication() => Environment.Exit(0);
        /// <summary>
        /// Every view measures 0 by 0 here, whereas Forms on Android measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Body:
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (!callback()) timer.Dispose();
            }), null, interval, interval);
        }

        private class UiTicker : Ticker
        {
            private Timer _Timer;

            protected override void EnableTimer()
            {
                _Timer = new Timer(_ => UiThread.Context.Post(s => SendSignals(-1), null), null, 0, 16);
            }

            protected override void DisableTimer()
            {
                _Timer?.Dispose();
                _Timer = null;
            }
        }

        private class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}
