using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using AyaNova.PlugIn.V8;
using Newtonsoft.Json.Linq;

namespace AyaNovaMove
{
    public static class MoveToV8
    {
        /// <summary>The database id of the server being moved to, for labelling its queues.</summary>
        public static string ServerDbId { get; internal set; }

        internal const string LogName = "AyaNova move log.txt";

        /// <summary>The export half of the move over a prepared working copy: retire other servers' queues here, record in the file queue's header what every later pass of it must enter, and hand back the file queue (none when the export failed or queued no files).</summary>
        internal static V8 MoveRecords(string server, WorkingCopy working, bool linkedFiles, bool webLinks, bool partNumberCombined, TargetKind target, Action<V8> started, out FileQueueStore store)
        {
            var workFolder = working.WorkFolder;
            var logFile = Path.Combine(workFolder, LogName);
            // Other servers' queues are retired before exporting, so a resume cannot carry queued
            // files into a different server.
            FileQueueStore.RetireOthers(Path.GetDirectoryName(workFolder), workFolder, server, ServerDbId);
            var export = Export(logFile, linkedFiles, webLinks, partNumberCombined, target, started);
            // The queue store is null whenever the export failed or queued no files, so callers
            // must check it before resuming.
            store = null;
            if (export.Failure == null && export.FileQueue.Count > 0)
            {
                // The header stores one queued file's target record (the first with a nonzero
                // object id), so a later pass can ask RecordExists whether the records it depends
                // on are still on the server.
                var check = export.FileQueue.FirstOrDefault(q => q.AttachToObjectId != 0);
                store = FileQueueStore.Create(workFolder, new FileQueueStore.Header { Server = server, ServerDbId = ServerDbId,
                    CheckAType = check == null ? null : check.AttachToAType, CheckId = check == null ? 0 : check.AttachToObjectId,
                    CopyFile = working.CopyFile, CopySqlDatabase = working.SqlCopy,
                    Created = DateTime.Now, Files = export.FileQueue });
            }
            return export;
        }

        /// <summary>Run the export, logging to the given file.</summary>
        internal static V8 Export(string logFile, bool linkedFiles, bool webLinks, bool partNumberCombined, TargetKind target, Action<V8> started = null)
        {
            ProgressForm.LogFile = logFile;
            // Files are queued and moved in a later pass, not with the records.
            var export = new V8 { ExportDocFiles = linkedFiles, ExportDocLinks = webLinks, PartNumberNameCombined = partNumberCombined,
                                  FilesLater = true, HostedTarget = target == TargetKind.Hosted };
            // The caller gets the export before it runs, for example to watch its progress or
            // cancel it.
            if (started != null) started(export);
            try
            {
                // The log is closed in finally, so it closes even when DoExport throws. Failures
                // recorded in export.Failure are returned normally.
                AsyncPump.Run(export.DoExport);
                return export;
            }
            finally
            {
                ProgressForm.CloseLog();
            }
        }

        /// <summary>Move an export's queued files after its records are in place.</summary>
        internal static void MoveFiles(V8 v8, FileQueueStore store, string logFile)
        {
            ProgressForm.LogFile = logFile;
            try
            {
                // The store is passed along so the queue can be updated as each file moves, which
                // lets a stopped pass resume.
                AsyncPump.Run(() => v8.MoveQueuedFiles(store.Data.Files, store));
            }
            finally
            {
                ProgressForm.CloseLog();
            }
        }

        /// <summary>Carry on a move whose files wait, once signed in again: check it is the same AyaNova 8 with the moved records still there, reopen the working copy through AyaNova 7's config.txt (found from v7Folder as V7Config.FindConfigFile finds it), and hand back a new export for the files pass.</summary>
        internal static V8 Resume(V8SignIn signIn, V8SignIn.Step step, FileQueueStore store, string workFolder, string v7Folder, out TargetKind kind, out WorkingCopy copy)
        {
            if (step == V8SignIn.Step.NeedsNewPassword)
                throw new MoveException("This AyaNova 8's SuperUser still has the password it started with. Set your own in AyaNova 8 in your web browser, then come back.");
            kind = signIn.Finish();
            // An empty stored id skips this check, as a zero CheckId skips the next.
            if (!string.IsNullOrEmpty(store.Data.ServerDbId) && signIn.ServerDbId != store.Data.ServerDbId)
                throw new MoveException(signIn.Server + " is not the AyaNova 8 the records were moved to.");
            if (store.Data.CheckId != 0 && !RecordExists(store.Data.CheckAType, store.Data.CheckId))
                throw new MoveException("AyaNova 8 no longer has the records this move put there (its data was erased since). Start a new move.");
            var settings = V7Config.FindConfigFile(v7Folder);
            // The working copy is reopened through AyaNova 7's own settings, so this must
            // run on the computer the move started on.
            if (settings == null) throw new MoveException("Couldn't find AyaNova 7's settings (config.txt) on this computer; the files are read through them. Run AyaNova move on the computer the move started on.");
            copy = WorkingCopy.Reopen(V7Config.Load(settings), workFolder, store, m => { });
            var export = new V8 { HostedTarget = kind == TargetKind.Hosted };
            // Carries the earlier not-moved list over, so the final count covers the whole
            // move, not just this visit.
            export.AddEarlierNotMoved(store.EarlierNotMoved);
            return export;
        }

        /// <summary>The files pass and what follows it: the files reports, then the working copy deleted unless files still wait. discardProblem says why the copy couldn't be deleted (null when it was, or when it is kept).</summary>
        internal static MoveReport FinishFiles(V8 export, FileQueueStore store, WorkingCopy copy, TargetKind target, out string discardProblem)
        {
            MoveFiles(export, store, Path.Combine(copy.WorkFolder, LogName));
            var report = MoveReport.Write(export, copy.WorkFolder, target, copy.Session.SchemaAtStart, copy.Session.SchemaNow, filesOnly: true);
            string problem = null;
            // Files still waiting are read from the copy next time, so it is kept. Discard logs
            // instead of throwing: a line saying something couldn't be deleted or removed (a
            // locked file, a SQL Server copy) is the problem, without the "Couldn't delete
            // <file>: " in front that the page says in its own words.
            if (store.WaitingCount == 0)
                copy.Discard(line =>
                {
                    if (line.IndexOf("couldn't", StringComparison.OrdinalIgnoreCase) < 0) return;
                    int at = line.IndexOf(": ", StringComparison.Ordinal);
                    problem = at < 0 ? line : line.Substring(at + 2);
                });
            discardProblem = problem;
            return report;
        }

        /// <summary>Files started so far in the running files pass.</summary>
        internal static int FilesStarted()
        {
            int wiki, docs;
            ProgressForm.Counts.TryGetValue(V8.WikiFileKind, out wiki);
            ProgressForm.Counts.TryGetValue(V8.LinkedDocumentKind, out docs);
            return wiki + docs;
        }

        /// <summary>Whether a record still exists in the AyaNova 8 being moved to, asked of the server directly.</summary>
        internal static bool RecordExists(string aType, long id)
        {
            util.ApiResponse got;
            try { got = AsyncPump.Run(() => util.GetAsync("name/" + aType + "/" + id)); }
            catch (ApiRejectedException) { return false; }
            var data = got.ObjectResponse == null ? null : got.ObjectResponse["data"];
            // A name reply starting with "??" is treated as no record.
            return data != null && !data.ToString().StartsWith("??");
        }

        /// <summary>
        /// Three parts, for example 1.4.2, which is printed in the support report.
        /// </summary>
        public static readonly string Version = typeof(MoveToV8).Assembly.GetName().Version.ToString(3);
    }
}
