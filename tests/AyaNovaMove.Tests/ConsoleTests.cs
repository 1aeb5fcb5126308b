using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AyaNova.PlugIn.V8;
using Xunit;

namespace AyaNovaMove.Tests
{
    /// <summary>The launcher the user downloads, and the console's --resume run through it.</summary>
    public class ConsoleTests
    {
        /// <summary>
        /// Climbs five folders up from the test's output folder and then into the launcher's Debug
        /// net48 build, so the launcher must be built before these tests run.
        /// </summary>
        static readonly string Launcher = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "..", "src", "AyaNovaMoveLauncher", "bin", "Debug", "net48", "AyaNovaMove.exe"));

        [Fact]
        public void ResumeThroughTheLauncherMovesTheFilesLeftWaiting()
        {
            string address;
            var server = Env.Server(out address, "--password", Env.Password);
            var copy = Env.Copy(Env.Sample);
            // An older version of the program, unpacked by an earlier launcher.
            var programs = Path.Combine(Env.Moves, "program");
            if (Directory.Exists(programs)) Directory.Delete(programs, true);
            var stale = Path.Combine(programs, "0000000000000000");
            Directory.CreateDirectory(stale);
            // Another launcher still running (this process), extracting into its staging folder.
            var unpacking = Path.Combine(programs, "0000000000000000.unpacking-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(unpacking);
            try
            {
                TargetKind target;
                var signIn = Env.SignIn(address, Env.Password, out target);
                FileQueueStore store;
                MoveToV8.MoveRecords(signIn.Server, copy, true, true, true, target, null, out store);
                // A files pass stopped after its first file.
                var first = new V8();
                // KeepGoing is cleared after MoveQueuedFiles has handed back its task but before
                // it is awaited, so the pass is already under way when it is told to stop.
                AsyncPump.Run(async () => { var pass = first.MoveQueuedFiles(store.Data.Files, store); ProgressForm.Current.KeepGoing = false; await pass; });
                // Seven of the queued files are still waiting, which gives the resumed run
                // something to move.
                Assert.Equal(7, store.WaitingCount);

                // Passes the working folder to resume, the server password, and the v7 sample
                // folder through --v7.
                var run = Env.Run(Launcher, "--resume \"" + copy.WorkFolder + "\" --password " + Env.Password + " --v7 \"" + Env.Sample + "\"");

                // The launcher's output is the failure message, so a non-zero exit shows what the
                // program printed.
                Assert.True(run.Item1 == 0, run.Item2);
                Assert.Contains("All the waiting files were moved.", run.Item2);
                Assert.Equal(0, FileQueueStore.Load(copy.WorkFolder).WaitingCount);
                // The run signed in again, which signed this one out.
                Env.SignIn(address, Env.Password, out target);
                Assert.Equal(3, Env.List("attachment/list/16/" + Env.List("loan-unit").First(r => (string)r["name"] == "Loaner drill")["id"]).Count);
                Assert.False(File.Exists(copy.CopyFile));
                Assert.True(File.Exists(Path.Combine(copy.WorkFolder, MoveReport.FilesNotMovedName)));
                // The launcher unpacked its program into a folder of this version and tidied the older one away.
                Assert.False(Directory.Exists(stale));
                Assert.True(Directory.Exists(unpacking));
                // Removing the staging folder leaves only the folder the launcher unpacked, so
                // Assert.Single sees exactly one directory.
                Directory.Delete(unpacking);
                Assert.True(File.Exists(Path.Combine(Assert.Single(Directory.GetDirectories(programs)), "unpacked.txt")));
            }
            finally
            {
                copy.Discard(s => { });
                server.Stop();
            }
        }

        [Fact]
        public void ResumeSaysWhatToAddWithItsExitCode()
        {
            var none = Path.Combine(Env.Root, "no-queue");
            Directory.CreateDirectory(none);
            var run = Env.Run(Launcher, "--resume \"" + none + "\"");
            // A folder with no file queue in it ends with exit code 6.
            Assert.Equal(6, run.Item1);
            Assert.Contains("No files are waiting", run.Item2);

            var waiting = Path.Combine(Env.Root, "waiting");
            Directory.CreateDirectory(waiting);
            // A queue with one waiting file, but the launcher gets no password, so it should stop
            // and ask for one (exit 3) instead of signing in.
            FileQueueStore.Create(waiting, new FileQueueStore.Header { Server = "http://127.0.0.1:9", Created = DateTime.Now,
                Files = new[] { new QueuedFile { N = 1, Kind = V8.LinkedDocumentKind, AttachToAType = "Part", AttachToObjectId = 1 } }.ToList() });
            run = Env.Run(Launcher, "--resume \"" + waiting + "\"");
            Assert.Equal(3, run.Item1);
            Assert.Contains("--password", run.Item2);

            run = Env.Run(Launcher, "--files");
            // --files without --resume ends with exit code 2, and the usage text names the
            // --resume form.
            Assert.Equal(2, run.Item1);
            Assert.Contains("--resume <working folder>", run.Item2);
        }
    }
}
