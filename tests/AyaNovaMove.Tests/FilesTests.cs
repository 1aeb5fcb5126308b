/*
 * Exercises the files pass against a local test server. Each test signs in, posts a part, writes
 * files under the test root and queues them with Doc and Queue into a FileQueueStore under
 * Env.Moves, then runs V8.MoveQueuedFiles over that queue. The first test checks which files are
 * refused and why, and that the queue on disk keeps those refusals. The second makes the move's
 * token stale part way, checks that the pass ends with files still waiting, and checks that
 * signing in again lets a new pass finish them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AyaNova.PlugIn.V8;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AyaNovaMove.Tests
{
    /// <summary>The files pass's rules: what it refuses to send, and a sign-out part way.</summary>
    public class FilesTests
    {
        /// <summary>
        /// Builds a queued linked document for the Part record toRecord. Size is read from disk
        /// when the file exists and is 0 otherwise, so a missing file can still be queued and left
        /// for the pass to report.
        /// </summary>
        static QueuedFile Doc(int n, string path, long toRecord) =>
            new QueuedFile { N = n, Kind = V8.LinkedDocumentKind, AttachToAType = "Part", AttachToObjectId = toRecord, Path = path, Name = Path.GetFileName(path),
                Size = File.Exists(path) ? new FileInfo(path).Length : 0, Label = "Part \"P1\": " + path, SupportLabel = "Part, linked document " + n };

        /// <summary>
        /// Creates a queue folder named name under Env.Moves. It is stamped with the server address
        /// and the current MoveToV8.ServerDbId, the same two values RetireOthers is given below.
        /// </summary>
        static FileQueueStore Queue(string name, string server, params QueuedFile[] files)
        {
            var folder = Path.Combine(Env.Moves, name);
            Directory.CreateDirectory(folder);
            return FileQueueStore.Create(folder, new FileQueueStore.Header { Server = server, ServerDbId = MoveToV8.ServerDbId, Created = System.DateTime.Now, Files = files.ToList() });
        }

        [Fact]
        public void TooLargeGoneAndRefusedFilesAreListedAndTheRestMove()
        {
            string address;
            var server = Env.Server(out address, "--hosted", "--password", Env.Password);
            try
            {
                TargetKind target;
                Env.SignIn(address, Env.Password, out target);
                // The part every queued document attaches to; the attachment list is read by its
                // id later.
                long part = util.IdFromResponse(AsyncPump.Run(() => util.PostAsync("part", new JObject { ["name"] = "P1" })));
                var folder = Path.Combine(Env.Root, "files");
                Directory.CreateDirectory(folder);
                var small = Path.Combine(folder, "small.txt");
                File.WriteAllText(small, "hello");
                var big = Path.Combine(folder, "big.bin");
                // One byte over V8.HostedFileLimit, so this file is over the limit for a hosted
                // target.
                using (var f = File.Create(big)) f.SetLength(V8.HostedFileLimit + 1);

                // Four documents: the small file to the part (it moves), the oversize file, a path
                // never created, and the small file aimed at part + 100, which no record here has,
                // so the server refuses it.
                var store = Queue("files-rules", address, Doc(1, small, part), Doc(2, big, part), Doc(3, Path.Combine(folder, "gone.pdf"), part), Doc(4, small, part + 100));
                // HostedTarget follows the sign-in's answer; this server was started with
                // --hosted, so the size limit applies.
                var export = new V8 { HostedTarget = target == TargetKind.Hosted };
                AsyncPump.Run(() => export.MoveQueuedFiles(store.Data.Files, store));

                // Refusals are problems of single records, not a failure of the pass: only the
                // small file lands, and NotMoved lists the other three in queue order.
                Assert.Null(export.Failure);
                Assert.Single(Env.List("attachment/list/20/" + part));
                Assert.Equal(new[] { "Too large for AyaNova 8 hosted by us", "File not found", "AyaNova 8 refused it" }, export.NotMoved.Select(n => n.Problem));
                // Reloading from disk shows the pass saved its progress: nothing waits, and the
                // three refusals are kept as EarlierNotMoved.
                var reloaded = FileQueueStore.Load(Path.Combine(Env.Moves, "files-rules"));
                Assert.Equal(0, reloaded.WaitingCount);
                Assert.Equal(3, reloaded.EarlierNotMoved.Count);

                // Another server's queue is retired by a new move; this server's stays.
                var other = Queue("files-other", "http://elsewhere.invalid");
                // files-new stands for the new move's folder. The queue stamped with another
                // server goes, and the one matching address and ServerDbId is kept.
                FileQueueStore.RetireOthers(Env.Moves, Path.Combine(Env.Moves, "files-new"), address, MoveToV8.ServerDbId);
                Assert.False(FileQueueStore.Exists(Path.Combine(Env.Moves, "files-other")));
                Assert.True(FileQueueStore.Exists(Path.Combine(Env.Moves, "files-rules")));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ASignOutPartWayEndsThePassAndTheReportSaysWhy()
        {
            string address;
            var server = Env.Server(out address, "--password", Env.Password);
            try
            {
                TargetKind target;
                // signIn is kept so the session can be checked and renewed after the failure.
                var signIn = Env.SignIn(address, Env.Password, out target);
                long part = util.IdFromResponse(AsyncPump.Run(() => util.PostAsync("part", new JObject { ["name"] = "P1" })));
                var small = Path.Combine(Env.Root, "signed-out.txt");
                File.WriteAllText(small, "hello");
                var store = Queue("files-signed-out", address, Doc(1, small, part), Doc(2, small, part));

                // The SuperUser signs in somewhere else: the move's token is no longer good.
                var mine = util.JWT;
                // A second sign-in makes the server stop accepting the first token; putting the
                // old JWT back makes the pass call with a token that is no longer good.
                Env.SignIn(address, Env.Password, out target);
                util.JWT = mine;
                var export = new V8();
                AsyncPump.Run(() => export.MoveQueuedFiles(store.Data.Files, store));
                // A 401 ends the whole pass as ApiFailedException, unlike a refused record, and
                // both files stay waiting.
                Assert.IsType<ApiFailedException>(export.Failure);
                Assert.Equal(2, store.WaitingCount);
                // The report turns that failure into the MoveReport.SignedOut wording in its
                // not-moved file.
                var report = MoveReport.Write(export, Path.Combine(Env.Moves, "files-signed-out"), target, 3, 3, true);
                Assert.Contains(MoveReport.SignedOut, File.ReadAllText(report.NotMovedFile));

                // Signing in again lets the pass carry on.
                Assert.False(signIn.StillSignedIn());
                // SignInAgain renews the session on the same V8SignIn object, and a fresh V8 then
                // moves both files that were still waiting.
                Assert.Equal(V8SignIn.Step.SignedIn, signIn.SignInAgain());
                var rest = new V8();
                AsyncPump.Run(() => rest.MoveQueuedFiles(store.Data.Files, store));
                Assert.Null(rest.Failure);
                Assert.Equal(2, Env.List("attachment/list/20/" + part).Count);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
