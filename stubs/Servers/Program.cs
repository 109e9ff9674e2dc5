// Stand-in servers for a manual run: `Servers <name> <port> [arguments]` starts one of them on
// 127.0.0.1:<port> until Enter is pressed. Tests start them in-process.
using System;

namespace Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Servers <name> <port> [arguments]");
                return 2;
            }

            int port = int.Parse(args[1]);
            HttpServer server;
            switch (args[0])
            {
                default:
                    Console.Error.WriteLine("unknown server: " + args[0]);
                    return 2;
            }

            server.Start(port);
            Console.WriteLine("{0} listening on {1}; Enter stops it", args[0], server.BaseAddress);
            Console.ReadLine();
            server.Dispose();
            return 0;
        }
    }
}
