/*
 * Runs the whole move on a working copy of the v7 sample, against a local test server. The first
 * test moves the records and checks what arrived and what was left out. It then starts the files
 * pass, stops it at once, and resumes from the queue saved in the copy's work folder until nothing
 * waits. The second test stops the records pass as soon as its progress window appears, then
 * checks that nothing was moved, no file queue was made, and the report says it stopped. Both
 * tests discard the copy and stop the server whatever happens.
 */
using System;
using System.IO;
using System.Linq;
using AyaNova.PlugIn.V8;
using Xunit;

namespace AyaNovaMove.Tests
{
    /// <summary>The records pass and the files pass, on a working copy of the v7 sample, into the v8 stand-in.</summary>
    public class MoveTests
    {
        [Fact]
        public void RecordsThenFilesMoveEverythingTheSampleHas()
        {
            string address;
            var server = Env.Server(out address);
            // The move works on this copy, so the sample is left as it was; Discard removes the
            // copy in finally.
            var copy = Env.Copy(Env.Sample);
            try
            {
                TargetKind target;
                var signIn = Env.SignIn(address, Env.Password, out target);
                Assert.Equal(TargetKind.SelfHosted, target);
                FileQueueStore store;
                // store receives the file queue the records pass wrote, and the files pass below
                // uses it.
                var export = MoveToV8.MoveRecords(signIn.Server, copy, true, true, true, target, null, out store);

                Assert.Null(export.Failure);
                Assert.Equal(new[] { "Loaner drill", "Loaner ladder" }, Env.List("loan-unit").Select(r => (string)r["name"]).OrderBy(n => n));
                // Only one record is left out, the generator loan item. Its SupportLabel leaves
                // the name out, and the support file is checked for the same below.
                var notMoved = Assert.Single(export.NotMoved);
                Assert.Equal("Loan item", notMoved.Kind);
                Assert.Contains("Loaner generator", notMoved.Label);
                Assert.DoesNotContain("Loaner generator", notMoved.SupportLabel);
                var parts = Env.List("part");
                Assert.Equal(4, parts.Count);
                Assert.Contains(parts, p => (string)p["name"] == "FLT-100 Air filter" && ((string)p["notes"]).Contains("https://www.example.com/parts/flt-100"));
                // v7 uses inventory: each part gets its opening stock in each warehouse.
                Assert.Equal(4 * Env.List("part-warehouse").Count, Env.List("part-inventory").Count);
                Assert.True((bool)AsyncPump.Run(() => util.GetAsync("global-biz-setting")).ObjectResponse["data"]["useInventory"]);
                // Counts tally what the pass handled per kind: three loan items, though only two
                // arrived, since one is in NotMoved.
                Assert.Equal(3, ProgressForm.Counts["Loan item"]);
                Assert.Equal(4, ProgressForm.Counts["Part"]);
                // The global and the regional wiki each get a holding user, besides the SuperUser.
                Assert.Equal(3, Env.List("user").Count);

                // Five wiki files and the three linked files found, queued for the files pass.
                Assert.Equal(8, store.Data.Files.Count);
                // Of the eight queued files, five are wiki files, which leaves the three linked
                // files.
                Assert.Equal(5, store.Data.Files.Count(f => f.Kind == V8.WikiFileKind));
                var report = MoveReport.Write(export, copy.WorkFolder, target, copy.Session.SchemaAtStart, copy.Session.SchemaNow);
                Assert.Equal(1, report.NotMovedCount);
                // Before any file moves, the not-moved file already says how many files are
                // waiting.
                Assert.Contains("8 file(s) are still to move", File.ReadAllText(report.NotMovedFile));
                Assert.DoesNotContain("Loaner generator", File.ReadAllText(report.SupportFile));

                // The files pass, stopped after the first file, then carried on from the queue on disk.
                var first = new V8();
                AsyncPump.Run(async () =>
                {
                    var pass = first.MoveQueuedFiles(store.Data.Files, store);
                    // KeepGoing is cleared after the pass has begun but before it is awaited, so
                    // the pass stops after the first file and leaves 7 of the 8 waiting on disk.
                    ProgressForm.Current.KeepGoing = false;
                    await pass;
                });
                Assert.IsType<MoveStoppedException>(first.Failure);
                Assert.Equal(7, FileQueueStore.Load(copy.WorkFolder).WaitingCount);

                // A fresh load acts as a later start: it reads the queue left on disk, and
                // AddEarlierNotMoved carries its earlier refusals into the new V8's report.
                var again = FileQueueStore.Load(copy.WorkFolder);
                var rest = new V8();
                rest.AddEarlierNotMoved(again.EarlierNotMoved);
                MoveToV8.MoveFiles(rest, again, Path.Combine(copy.WorkFolder, "log.txt"));
                Assert.Null(rest.Failure);
                // Counts cover this run alone, so the seven remaining files add up to 7.
                Assert.Equal(7, ProgressForm.Counts.Values.Sum());
                Assert.Equal(0, again.WaitingCount);
                var drill = Env.List("loan-unit").First(r => (string)r["name"] == "Loaner drill");
                // All three linked files end up as attachments on Loaner drill.
                Assert.Equal(3, Env.List("attachment/list/16/" + drill["id"]).Count);

                var files = MoveReport.Write(rest, copy.WorkFolder, target, copy.Session.SchemaAtStart, copy.Session.SchemaNow, true);
                Assert.Equal(0, files.NotMovedCount);
                // After Write is called again with the files flag, the same not-moved file says
                // the files followed the records.
                Assert.Contains("The records were moved, except those listed below. The files were moved afterwards", File.ReadAllText(report.NotMovedFile));
            }
            finally
            {
                copy.Discard(s => { });
                server.Stop();
            }
        }

        [Fact]
        public void AStopEndsTheRecordsPassAndTheReportSaysSo()
        {
            string address;
            var server = Env.Server(out address, "--password", Env.Password);
            var copy = Env.Copy(Env.Sample);
            try
            {
                TargetKind target;
                var signIn = Env.SignIn(address, Env.Password, out target);
                FileQueueStore store = null;
                // The pass runs off the test thread so this thread can watch for
                // ProgressForm.Current and stop it; the lambda sets store only when MoveRecords
                // returns.
                var pass = System.Threading.Tasks.Task.Run(() => MoveToV8.MoveRecords(signIn.Server, copy, true, true, true, target, null, out store));
                // Stop as the window does, as soon as the pass is running (it is still erasing v8).
                Assert.True(System.Threading.SpinWait.SpinUntil(() => ProgressForm.Current != null, 5000), "The records pass didn't start.");
                ProgressForm.Current.KeepGoing = false;
                // Result blocks until the stopped pass has returned.
                var export = pass.Result;

                Assert.IsType<MoveStoppedException>(export.Failure);
                // A stopped records pass writes no file queue, and v8 holds no loan units.
                Assert.Null(store);
                Assert.Empty(Env.List("loan-unit"));
                // The two 3s take the places that SchemaAtStart and SchemaNow fill in the other
                // test.
                var report = MoveReport.Write(export, copy.WorkFolder, target, 3, 3);
                Assert.True(report.Stopped);
                Assert.Contains("The move STOPPED before it finished: stopped by the user.", File.ReadAllText(report.NotMovedFile));
            }
            finally
            {
                copy.Discard(s => { });
                server.Stop();
            }
        }
    }
}
