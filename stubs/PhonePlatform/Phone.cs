// Stand-in for a phone's platform head (what MainActivity and Forms.Init do): a single main thread
// that runs the app's UI work, the platform services and the hooks tests and the example use.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhonePlatform
{
    /// <summary>
    /// The phone: its main thread, the app it runs, the visible page and the dialogs shown.
    /// </summary>
    public static partial class Phone
    {
        static readonly object s_lock = new object();
        static MainLoop s_loop;
        static readonly ManualResetEventSlim s_quit = new ManualResetEventSlim();

        /// <summary>Exceptions that escaped main-thread work (on a phone: a crash), also printed.</summary>
        public static List<Exception> Crashes { get; } = new List<Exception>();

        /// <summary>Set when the app asked to quit (Application.Quit).</summary>
        public static bool QuitRequested => s_quit.IsSet;

        /// <summary>Starts the main thread and sets up Xamarin.Forms' platform services, once per process.</summary>
        public static void Init()
        {
            lock (s_lock)
            {
                if (s_loop != null)
                    return;
                s_loop = new MainLoop();
                Device.PlatformServices = new PlatformServices();
                Device.Info = new PhoneDeviceInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
                SubscribeDialogs();
                InitApp();
                s_loop.Start();
            }
        }

        /// <summary>
        /// Runs <paramref name="create"/> on the main thread, starts the app and shows its pages. As on a
        /// phone, the app's temp folder is its own cache folder (in its data folder), and the push
        /// plug-in registers at launch.
        /// </summary>
        public static Application Start(Func<Application> create)
        {
            Init();
            s_quit.Reset();
            Environment.SetEnvironmentVariable("TMPDIR", System.IO.Directory.CreateDirectory(System.IO.Path.Combine(FileSystem.AppDataDirectory, "cache")).FullName);
            AppLaunching();
            return Run(() =>
            {
                var app = create();
                app.DescendantAdded += (s, e) => Enable(e.Element);
                app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) DropModals(app); };
                app.SendStart();
                s_app = app;
                CheckScreen();
                return app;
            });
        }

        /// <summary>Blocks until <paramref name="token"/> is cancelled or the app quits.</summary>
        public static void RunLoop(CancellationToken token)
        {
            WaitHandle.WaitAny(new[] { token.WaitHandle, s_quit.WaitHandle });
        }

        internal static void Quit()
        {
            Console.WriteLine("[quit]");
            s_quit.Set();
        }

        internal static void Post(Action action) => s_loop.Post(_ => action(), null);

        internal static bool OnMainThread => Thread.CurrentThread == s_loop?.Thread;

        public static void Run(Action action, int timeoutMs = 30000) => Run<object>(() => { action(); return (object)null; }, timeoutMs);

        public static T Run<T>(Func<T> func, int timeoutMs = 30000) => OnMainThread ? func() : Wait(() => Task.FromResult(func()), timeoutMs);

        public static void Run(Func<Task> func, int timeoutMs = 30000) => Wait(async () => { await func(); return (object)null; }, timeoutMs);

        /// <summary>Runs <paramref name="func"/> on the main thread and waits for its task; rethrows its exception.</summary>
        public static T Run<T>(Func<Task<T>> func, int timeoutMs = 30000) => Wait(func, timeoutMs);

        static T Wait<T>(Func<Task<T>> func, int timeoutMs)
        {
            Init();
            if (OnMainThread)
                throw new InvalidOperationException("Waiting on the main thread would block it.");
            var started = new TaskCompletionSource<Task<T>>();
            Post(() =>
            {
                try { started.SetResult(func()); }
                catch (Exception ex) { started.SetException(ex); }
            });
            var task = started.Task.Unwrap();
            if (Task.WaitAny(new Task[] { task }, timeoutMs) < 0)
                throw new TimeoutException($"Main-thread work did not finish in {timeoutMs} ms.");
            return task.GetAwaiter().GetResult();
        }

        /// <summary>Evaluates <paramref name="condition"/> on the main thread until it holds or the time is up.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                if (Run(condition))
                    return true;
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(50);
            }
        }

        static partial void InitApp();

        static partial void AppLaunching();

        private static partial Assembly GetAppAssembly();

        internal static Assembly AppAssembly => GetAppAssembly();

        /// <summary>The main thread: a queue of work run one item at a time, as a phone's UI looper.</summary>
        sealed class MainLoop : SynchronizationContext
        {
            readonly BlockingCollection<(SendOrPostCallback, object)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
            readonly HashSet<Timer> _timers = new HashSet<Timer>();
            public readonly Thread Thread;

            public MainLoop()
            {
                Thread = new Thread(Loop) { IsBackground = true, Name = "Main" };
            }

            public void Start()
            {
                Thread.Start();
                StartTimer(TimeSpan.FromMilliseconds(100), () => { CheckScreen(); return true; });
                StartTimer(TimeSpan.FromSeconds(1), () => { Print(true); return true; });
            }

            public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == Thread)
                    d(state);
                else
                    Phone.Run(() => d(state));
            }

            public override SynchronizationContext CreateCopy() => this;

            /// <summary>Calls <paramref name="callback"/> on the main thread every <paramref name="interval"/> while it returns true.</summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => Post(__ =>
                {
                    var again = false;
                    try { again = callback(); }
                    finally
                    {
                        lock (_timers)
                        {
                            if (again)
                                timer.Change(interval, Timeout.InfiniteTimeSpan);
                            else if (_timers.Remove(timer))
                                timer.Dispose();
                        }
                    }
                }, null));
                lock (_timers)
                {
                    _timers.Add(timer);
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
            }

            void Loop()
            {
                SetSynchronizationContext(this);
                foreach (var (d, state) in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception ex)
                    {
                        lock (Crashes)
                            Crashes.Add(ex);
                        Console.Error.WriteLine("[crash] " + ex);
                    }
                    CheckScreen();
                }
            }
        }

        internal static void StartTimer(TimeSpan interval, Func<bool> callback) => s_loop.StartTimer(interval, callback);
    }
}
