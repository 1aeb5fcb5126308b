using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AyaNova.PlugIn.V8;
using AyaNovaMove;
using Newtonsoft.Json.Linq;
using Xunit;

// The engine, the v7 objects and the v8 client keep their state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AyaNovaMove.Tests
{
    /// <summary>
    /// What the tests share: a data folder of their own (the program's working folders go there),
    /// the v7 sample (made once), and v8 stand-ins started in this process.
    /// </summary>
    internal static class Env
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ayanova-move-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public static readonly string Data = Path.Combine(Root, "data");
        public static string Moves => Path.Combine(Data, "AyaNovaMove");

        static string _sample;
        static DateTime _lastCopy;

        static Env()
        {
            // Under Mono, LocalApplicationData follows XDG_DATA_HOME, read on each call.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Directory.CreateDirectory(Data);
        }

        /// <summary>The v7 sample's folder (config.txt, AYANOVA.FDB, docs), made on first use.</summary>
        public static string Sample => _sample ?? (_sample = MakeSample("v7"));

        public static string MakeSample(string name, params string[] options)
        {
            var folder = Path.Combine(Root, name);
            var run = Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "V7Sample.exe"), folder + " " + string.Join(" ", options));
            Assert.True(run.Item1 == 0, run.Item2);
            return folder;
        }

        public static V7Config Config(string folder) => V7Config.Load(Path.Combine(folder, "config.txt"));

        /// <summary>A working copy of a sample; work folders are named by the second, so one a second.</summary>
        public static WorkingCopy Copy(string folder)
        {
            while (DateTime.Now.ToString("yyyyMMddHHmmss") == _lastCopy.ToString("yyyyMMddHHmmss")) Thread.Sleep(100);
            _lastCopy = DateTime.Now;
            return WorkingCopy.Make(Config(folder), s => { });
        }

        /// <summary>A v8 stand-in on a free port of this computer; address is what a user types.</summary>
        public static V8StandIn.V8Server Server(out string address, params string[] options)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            address = "http://127.0.0.1:" + port;
            return V8StandIn.Program.Start(port, options);
        }

        /// <summary>Signed in as the SuperUser with the password given (changing the starting one to it first).</summary>
        public static V8SignIn SignIn(string address, string password, out TargetKind target)
        {
            var signIn = V8SignIn.Reach(address);
            var step = signIn.SignIn(V8SignIn.DefaultLogin, password);
            if (step == V8SignIn.Step.NeedsNewPassword) step = signIn.SetNewPassword(password, password);
            Assert.Equal(V8SignIn.Step.SignedIn, step);
            target = signIn.Finish();
            return signIn;
        }

        public const string Password = "Tarn-Velvet-Q9x";

        /// <summary>The records of one kind in v8 now, asked of the server the way the program asks it.</summary>
        public static JArray List(string route) => (JArray)AsyncPump.Run(() => util.GetAsync(route)).ObjectResponse["data"];

        /// <summary>Runs a program to its end: exit code and all it wrote.</summary>
        public static Tuple<int, string> Run(string exe, string arguments)
        {
            var psi = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, output + err.Result);
            }
        }
    }
}
