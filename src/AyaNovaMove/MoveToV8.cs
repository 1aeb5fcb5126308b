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

        /// <summary>The export half of the move over a prepared working copy: retire other servers' queues here, record in the file queue's header what every later pass of it must enter, and hand back the file queue (none when the export failed or queued no files).</summary>
        internal static V8 MoveRecords(string server, WorkingCopy working, bool linkedFiles, bool webLinks, bool partNumberCombined, TargetKind target, Action<V8> started, out FileQueueStore store)
        {
            var workFolder = working.WorkFolder;
            var logFile = Path.Combine(workFolder, "AyaNova move log.txt");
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
