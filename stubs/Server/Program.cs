// Stand-in for the game's servers: the command-line start,
// `dotnet run --project stubs/Server [-- --port N]` (default 5080). Runs until Ctrl-C (or SIGTERM).
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace StubServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5080;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port" && !int.TryParse(args[i + 1], out port))
                {
                    Console.Error.WriteLine("usage: Server [--port N]");
                    return 2;
                }
            }
            var server = new GameServer();
            server.Start(port);
            Console.WriteLine(server.BaseUrl);

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.Set();
            }))
            {
                stop.Wait();
            }
            server.Stop();
            return 0;
        }
    }
}
