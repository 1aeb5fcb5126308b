// Stand-in for the AyaNova 8 server: the console entry.
// V8Server.exe PORT [--hosted] [--tfa CODE] [--password PW] [--lcr]
using System;
using System.Linq;
using System.Threading;

namespace V8StandIn {
    public static class Program {
        /// <summary>Starts a server on 127.0.0.1:port; tests host it in-process the same way.</summary>
        public static V8Server Start(int port, string[] options) {
            var server = new V8Server(options);
            server.Start(port);
            return server;
        }

        public static int Main(string[] args) {
            int port;
            if (args.Length == 0 || !int.TryParse(args[0], out port)) {
                Console.Error.WriteLine("usage: V8Server.exe PORT [--hosted] [--tfa CODE] [--password PW] [--lcr]");
                return 2;
            }
            Start(port, args.Skip(1).ToArray());
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
            Console.Out.Flush();
            // Runs until the process is killed.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
