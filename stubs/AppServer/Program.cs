// Stand-in for the app's server: runs AppServer.Server on loopback until Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace AppServer
{
    public static class Program
    {
        /// <summary>Arguments: port [dataFile]; the data file defaults to apps.json beside the program.</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "apps.json");
            Server server = new Server(dataFile);
            server.Start(port);
            Console.WriteLine("App server stand-in listening at " + server.BaseUrl + " with " + dataFile + "; Ctrl+C stops it.");
            ManualResetEventSlim stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            server.Stop();
        }
    }
}
