// Stand-in for the product's cloud API (the Elrolix API): the standalone start.
// dotnet run --project stubs/ElrolixApi -- --port 5080 --data data.json --out folder
using System;
using System.Threading;

namespace Stubs.ElrolixApi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 5080;
            string dataFile = null;
            var outputFolder = "elrolix-api-out";
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": dataFile = args[i + 1]; break;
                    case "--out": outputFolder = args[i + 1]; break;
                    default: dataFile = null; i = args.Length; break;
                }
            }

            if (dataFile == null)
            {
                Console.Error.WriteLine("Stand-in for the Elrolix cloud API.");
                Console.Error.WriteLine("Usage: ElrolixApi --data <data.json> [--port 5080] [--out <folder>]");
                return 1;
            }

            var server = new ElrolixApiServer(port, dataFile, outputFolder);
            server.Start();
            Console.WriteLine("Stand-in for the Elrolix cloud API, listening on " + server.BaseUrl);
            Console.WriteLine("Data: " + dataFile + ", received: " + System.IO.Path.GetFullPath(outputFolder));

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
            stop.Wait();
            server.Stop();
            return 0;
        }
    }
}
