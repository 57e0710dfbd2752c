using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
    /// What App() and App.xaml do at start-up (DispatcherHelper, the locator), local folders in a temp
    /// folder, and the family-library site stand-in on a free loopback port.
    /// </summary>
    static class TestSession
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "CalteVelTests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Site;
        public static readonly LibraryServer.Server Server;
        public static readonly ViewModelLocator Locator;

        static TestSession()
        {
            DispatcherHelper.Initialize();
            Settings.Default.LocalLibrary = Path.Combine(Root, "Library");
            Settings.Default.SearchResults = Path.Combine(Root, "Results");
            Directory.CreateDirectory(Settings.Default.LocalLibrary);
            Directory.CreateDirectory(Settings.Default.SearchResults);
            Locator = new ViewModelLocator();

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

        /// <summary>Signs the add-in's shared web client in, as MainViewModel.DoSignIn does.</summary>
        public static void SignIn()
        {
            ICONAPI.SignOut();
            Assert.True(ICONAPI.SignIn("alice.architect@example.com", "Alice-Revit-2024").Result);
        }
    }
}
