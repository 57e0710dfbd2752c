using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CalteVel.Properties;
using CalteVel.ViewModel;
using CalteVel.Web;
using GalaSoft.MvvmLight.Threading;
using Xunit;

// The add-in keeps its state in statics (settings, the IoC container, the Revit session): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalteVel.Tests
{
    /// <summary>
    /// What App() and App.xaml do at start-up (DispatcherHelper, the locator) on a UI thread of its own,
    /// local folders in a temp folder, and the family-library site stand-in on a free loopback port.
    /// </summary>
    static class TestSession
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "CalteVelTests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Site;
        public static readonly LibraryServer.Server Server;
        public static readonly ViewModelLocator Locator;

        static TestSession()
        {
            ViewModelLocator locator = null;
            OnUi(() =>
            {
                DispatcherHelper.Initialize();
                locator = new ViewModelLocator();
                // The pane's DataContext creates it on the UI thread.
                Assert.NotNull(locator.Main);
            });
            Locator = locator;
            // After MainViewModel.LoadSettings, whose first-run Upgrade reloads the settings.
            Settings.Default.LocalLibrary = Path.Combine(Root, "Library");
            Settings.Default.SearchResults = Path.Combine(Root, "Results");
            Directory.CreateDirectory(Settings.Default.LocalLibrary);
            Directory.CreateDirectory(Settings.Default.SearchResults);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new LibraryServer.Server(LibraryServer.Server.DefaultDataFolder());
            Server.Start(port);
            Site = "http://127.0.0.1:" + port + "/";
            Queries.SetUris(Site);
        }

        public static MainViewModel Main => Locator.Main;

        public static void OnUi(Action action)
        {
            UiThread.Run(action);
        }

        /// <summary>Signs the add-in's shared web client in, as MainViewModel.DoSignIn does.</summary>
        public static void SignIn()
        {
            ICONAPI.SignOut();
            Assert.True(ICONAPI.SignIn("alice.architect@example.com", "Alice-Revit-2024").Result);
        }
    }

    /// <summary>
    /// A UI thread with its own synchronization context, so awaits in the view models come back to it.
    /// </summary>
    static class UiThread
    {
        static readonly BlockingCollection<Action> uiQueue = new BlockingCollection<Action>();
        static readonly UiContext uiContext = new UiContext();
        static readonly Thread uiThread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(uiContext);
            foreach (var action in uiQueue.GetConsumingEnumerable())
                action();
        }) { IsBackground = true };

        static UiThread()
        {
            uiThread.Start();
        }

        /// <summary>
        /// Runs the action on the UI thread, as a view's bindings and commands would, and waits for it.
        /// </summary>
        public static void Run(Action action)
        {
            uiContext.Send(_ => action(), null);
        }

        sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
                uiQueue.Add(() => callback(state));
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                if (Thread.CurrentThread == uiThread)
                {
                    callback(state);
                    return;
                }
                Exception error = null;
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { callback(s); } catch (Exception e) { error = e; } finally { done.Set(); } }, state);
                    done.Wait();
                }
                if (error != null)
                    throw new AggregateException(error);
            }
        }
    }
}
