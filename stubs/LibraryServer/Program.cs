// The small working stand-in for the family-library site (which can't be had); it listens on 127.0.0.1 only.
using System;
using System.Threading;

namespace LibraryServer
{
    public static class Program
    {
        /// <summary>Usage: LibraryServer.exe [port (default 80)] [data folder (default: data beside the exe)]</summary>
        public static int Main(string[] args)
        {
            int port = 80;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 1 || port > 65535))
            {
                Console.Error.WriteLine("Usage: LibraryServer.exe [port] [dataFolder]");
                return 2;
            }
            var data = args.Length > 1 ? args[1] : Server.DefaultDataFolder();
            using (var server = new Server(data))
            {
                server.Start(port);
                Console.WriteLine("Family-library stand-in listening at http://127.0.0.1:" + port + "/ (data: " + data + ")");
                Console.WriteLine("Press Enter or Ctrl+C to stop.");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { if (Console.In.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne(); // stdin closed: only Ctrl+C (or a kill) ends it
            }
            return 0;
        }
    }
}
