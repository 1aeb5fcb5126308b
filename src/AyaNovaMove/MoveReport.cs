/*
 * Writes the two plain-text reports that close each pass of a move: a list for the user of what
 * was not moved, with advice, and a support file with counts, tallies and per-item support labels.
 * Write picks one result sentence from the export's failure, file queue and not-moved list, and
 * puts it in both files. After a files-only pass it also rewrites the result line of the earlier
 * records-pass reports through UpdateResult. Both files carry a reference code that ReferenceFor
 * reads from the working folder, or creates there, so every pass over one folder shows the same
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using AyaNova.PlugIn.V8;

namespace AyaNovaMove
{
    // The two plain text reports of a move, written into its working folder.
    public class MoveReport
    {
        public const string SupportEmail = "support@movetool.example";
        public const string NotMovedName = "AyaNova move - not moved.txt";
        public const string SupportName = "AyaNova move - for support.txt";
        public const string FilesNotMovedName = "AyaNova move - files not moved.txt";
        public const string FilesSupportName = "AyaNova move - files for support.txt";
        /// <summary>
        /// The text is spliced in after "to move them, " or "To carry on with the files, ", so it
        /// starts in lower case and the caller adds the closing full stop.
        /// </summary>
        private const string CarryOn = "open AyaNova move again on this computer (from a command line: --resume with its working folder)";
        public const string SignedOut = "AyaNova 8 signed AyaNova move out, because the SuperUser logged in somewhere else (in your web browser, for example).";

        public const string ReferenceFileName = "AyaNova move reference.txt";
        public string ReferenceCode { get; private set; }   // MV-XXXX-XXXX, same every pass of this working folder

        public string NotMovedFile { get; private set; }
        public string SupportFile { get; private set; }
        public int NotMovedCount { get; private set; }
        public bool Stopped { get; private set; }

        /// <summary>Why a failure is, in words a user can act on: a signed-out SuperUser (E2004) is spelled out.</summary>
        internal static string Reason(Exception failure)
        {
            // A reason containing E2004 anywhere is replaced whole by SignedOut; any other reason
            // passes through unchanged.
            var reason = V8.SafeReason(failure);
            return reason.Contains("E2004") ? SignedOut : reason;
        }

        /// <summary>
        /// Overwrites both report files on every call. filesOnly switches file names and wording,
        /// and reports only adds lines when it is given.
        /// </summary>
        internal static MoveReport Write(V8 export, string workFolder, TargetKind target, int schemaAtStart, int schemaNow, bool filesOnly = false, V7Reports reports = null)
        {
            // A files pass reports only on files, though its export may still hold the records pass's list.
            var notMoved = export.NotMoved.Where(n => !filesOnly || n.Kind == V8.WikiFileKind || n.Kind == V8.LinkedDocumentKind).ToList();
            // Stopped means only that a failure was recorded, however much was moved.
            // NotMovedCount comes from the filtered list, so a files pass counts files alone.
            var report = new MoveReport { ReferenceCode = ReferenceFor(workFolder), NotMovedCount = notMoved.Count, Stopped = export.Failure != null,
                                          NotMovedFile = Path.Combine(workFolder, filesOnly ? FilesNotMovedName : NotMovedName),
                                          SupportFile = Path.Combine(workFolder, filesOnly ? FilesSupportName : SupportName) };
            var noun = filesOnly ? "The file move" : "The move";
            // One of three sentences. A failure wins. Next, a records pass whose file queue is not
            // yet started gets the "still to move" sentence: with 3 not moved and 12 queued, it
            // reads "The records were moved, except 3 record(s) or line(s). 12 file(s) are still
            // to move: ...". Otherwise it is a finished sentence, with or without a count.
            var result = report.Stopped
                ? noun + " STOPPED before it finished: " + Reason(export.Failure) + (export.FilesPassStarted ? " To carry on with the files, " + CarryOn + "." : "")
                : (!filesOnly && export.FileQueue.Count > 0 && !export.FilesPassStarted
                    ? "The records were moved" + (report.NotMovedCount == 0 ? "" : ", except " + report.NotMovedCount + " record(s) or line(s)") + ". "
                      + export.FileQueue.Count + " file(s) are still to move: to move them, " + CarryOn + "."
                    : (report.NotMovedCount == 0 ? noun + " finished: everything was moved."
                                                 : noun + " finished. " + report.NotMovedCount + (filesOnly ? " file(s)" : " record(s), line(s) or file(s)") + " could not be moved; everything else was."));

            var sb = new StringBuilder();
            sb.AppendLine(filesOnly ? "AyaNova move: files that were not moved" : "AyaNova move: what was not moved");
            sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "   Reference " + report.ReferenceCode);
            sb.AppendLine();
            sb.AppendLine(result);
            // Shown only when at least one report was written, not merely when reports is given.
            if (reports != null && reports.Written.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Reports: AyaNova 8 reports are made differently, so reports aren't moved. " + reports.SummaryLine(true));
            }
            // The list of records moved under a placeholder name appears only in a records pass,
            // since a files pass moves no named records.
            if (!filesOnly && export.MovedWithNoName.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Moved with a stand-in name: these had no name in AyaNova 7 (blank, or only spaces),");
                sb.AppendLine("and AyaNova 8 needs one, so they were moved named \"(no name)\". In AyaNova 8, find each");
                sb.AppendLine("in its list by the name below and give it a name.");
                foreach (var n in export.MovedWithNoName)
                    sb.AppendLine("    " + n.Kind + ": " + n.Name);
            }
            if (report.NotMovedCount > 0)
            {
                sb.AppendLine();
                if (filesOnly)
                {
                    sb.AppendLine("These files were not moved. Wiki files are still in AyaNova 7, linked documents are");
                    sb.AppendLine("still where they were on disk. Every other file was moved.");
                    sb.AppendLine();
                }
                else
                {
                    sb.AppendLine("Records that refer to one of these (for example a work order whose client was not");
                    sb.AppendLine("moved) were moved and point to a stand-in record named \"zV8migrate_substitute ...\".");
                    sb.AppendLine("A work order with a line not moved was moved without that line.");
                    sb.AppendLine("You can fix these in AyaNova 7 as described and move again (moving again replaces");
                    sb.AppendLine("everything in AyaNova 8 with a fresh copy), or fix them in AyaNova 8 afterwards.");
                    sb.AppendLine();
                }
                // Groups are ordered largest first. The same grouping is used again for the
                // support file, so both files list problems in the same order.
                var byProblem = Problems(notMoved);
                sb.AppendLine("SUMMARY");
                foreach (var g in byProblem)
                    sb.AppendLine("  " + (g.Key.Kind + ": " + g.Key.Problem).PadRight(70) + g.Count().ToString("N0").PadLeft(8));
                sb.AppendLine();
                foreach (var g in byProblem)
                {
                    var first = g.First();
                    sb.AppendLine(g.Key.Kind.ToUpperInvariant() + ": " + g.Key.Problem + " (" + g.Count().ToString("N0") + ")");
                    // The first item's Advice stands for the whole group. A null Advice falls back
                    // to the general text.
                    sb.AppendLine("  What to do: " + (first.Advice ?? "nothing to fix in AyaNova 7 for these; send the support file if you'd like help."));
                    sb.AppendLine("  Why: " + first.Reason);
                    foreach (var item in g) sb.AppendLine("    " + item.Label);
                    sb.AppendLine();
                }
            }
            sb.AppendLine("If you'd like help, send the file \"" + Path.GetFileName(report.SupportFile) + "\" to " + SupportEmail + ". It holds no names or record contents, only record types, numbers and the reasons.");
            File.WriteAllText(report.NotMovedFile, sb.ToString(), Encoding.UTF8);

            var support = new StringBuilder();
            support.AppendLine(filesOnly ? "AyaNova move report for support (files pass, resumed)" : "AyaNova move report for support");
            support.AppendLine("Reference: " + report.ReferenceCode);
            support.AppendLine("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm zzz"));
            support.AppendLine("Move tool: " + MoveToV8.Version);
            // The upgrade note appears only when the schema changed during the move, e.g. "100
            // (upgraded to 102)".
            support.AppendLine("AyaNova 7 database schema: " + schemaAtStart + (schemaNow != schemaAtStart ? " (upgraded to " + schemaNow + ")" : ""));
            support.AppendLine("AyaNova 8 server: " + (target == TargetKind.SelfHosted ? "self-hosted" : (target == TargetKind.Hosted ? "hosted" : "unknown")));
            support.AppendLine("Result: " + result);
            if (reports != null) support.AppendLine("v7 custom reports: " + reports.SupportLine());
            if (!filesOnly && export.MovedWithNoName.Count > 0)
                support.AppendLine("Moved with a stand-in name (no name in AyaNova 7): " + string.Join(", ", export.MovedWithNoName.GroupBy(n => n.Kind).Select(g => g.Key + " " + g.Count().ToString("N0"))));
            support.AppendLine();
            support.AppendLine("By kind (records checked / not moved; a few kinds are passes over records already moved):");
            // Each tally row is three strings: kind, checked and not moved, in columns of 44, 8
            // and 8.
            foreach (var line in export.TallySummary())
                support.AppendLine("  " + line[0].PadRight(44) + line[1].PadLeft(8) + line[2].PadLeft(8));
            if (report.NotMovedCount > 0)
            {
                support.AppendLine();
                support.AppendLine("Not moved, by problem:");
                foreach (var g in Problems(notMoved))
                {
                    support.AppendLine();
                    support.AppendLine(g.Key.Kind + ": " + g.Key.Problem + " (" + g.Count().ToString("N0") + ")");
                    support.AppendLine("  Why: " + g.First().Reason);
                    foreach (var item in g) support.AppendLine("    " + item.SupportLabel);
                }
            }
            File.WriteAllText(report.SupportFile, support.ToString(), Encoding.UTF8);
            // After a files pass, the records-pass reports would still say files are waiting, so
            // their result lines are rewritten with this outcome.
            if (filesOnly)
            {
                var files = report.Stopped ? "The file move stopped (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "): " + Reason(export.Failure) + " To carry on with the files, " + CarryOn + "."
                    : "The files were moved afterwards (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ")" + (report.NotMovedCount == 0 ? "." : ", except " + report.NotMovedCount + " file(s): see \"" + FilesNotMovedName + "\".");
                // The user report's result line has no label, while the support report's starts
                // with "Result: ", hence the two prefixes.
                UpdateResult(Path.Combine(workFolder, NotMovedName), "", files);
                UpdateResult(Path.Combine(workFolder, SupportName), "Result: ", files);
            }
            return report;
        }

        /// <summary>Put the files-pass outcome in the result line of a main report.</summary>
        static void UpdateResult(string file, string prefix, string files)
        {
            try
            {
                // With no earlier main report there is nothing to update. Any read or write error
                // is swallowed below, so the files pass still completes.
                if (!File.Exists(file)) return;
                var lines = File.ReadAllLines(file, Encoding.UTF8);
                // Either heading is written only when something was not moved. "except those
                // listed below" is therefore added only when such a list exists in that file.
                var hasSummary = lines.Any(l => l == "SUMMARY" || l == "Not moved, by problem:");
                for (var i = 0; i < lines.Length; i++)
                    if (lines[i].StartsWith(prefix + "The move") || lines[i].StartsWith(prefix + "The records were moved"))
                    {
                        lines[i] = prefix + "The records were moved" + (hasSummary ? ", except those listed below" : "") + ". " + files;
                        File.WriteAllLines(file, lines, Encoding.UTF8);
                        break;
                    }
            }
            catch { /* the report is a bonus */ }
        }

        /// <summary>
        /// GroupBy relies on the struct's default field-by-field equality, so two items with the
        /// same Kind and Problem share one group.
        /// </summary>
        struct KindProblem { public string Kind; public string Problem; }
        static List<IGrouping<KindProblem, V8.NotMovedItem>> Problems(List<V8.NotMovedItem> notMoved)
        {
            // A null Problem is keyed as "" so those items still group together.
            return notMoved.GroupBy(n => new KindProblem { Kind = n.Kind, Problem = n.Problem ?? "" })
                         .OrderByDescending(g => g.Count()).ToList();
        }

        /// <summary>Open an email to support for the user to attach the support file to, and point at the file. Nothing goes out by itself.</summary>
        public void OpenEmail()
        {
            var subject = "AyaNova move report " + ReferenceCode;
            var body = "Hello AyaNova support,\r\n\r\nPlease find my move report attached (" + Path.GetFileName(SupportFile) + ").\r\n";
            // Escaping keeps spaces and the CRLF line breaks intact inside the mailto address.
            var uri = "mailto:" + SupportEmail + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body);
            try { System.Diagnostics.Process.Start(uri); }
            catch { /* no mail program: the file is shown next, and support can be written to directly */ }
            // Runs even when no mail program opened, so the user can still find the file. It sits
            // outside the try, so a failure here reaches the caller.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + SupportFile + "\"");
        }

        /// <summary>The one code a user reads to support: stamped in both reports of a working folder, kept in the reference file there so the reports of one folder always agree.</summary>
        static string ReferenceFor(string workFolder)
        {
            var file = Path.Combine(workFolder, ReferenceFileName);
            try
            {
                // Only the first trimmed line starting with "MV-" is taken. A file without one, or
                // any read error, leads to a new code.
                if (File.Exists(file))
                {
                    var code = File.ReadAllLines(file).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("MV-"));
                    if (code != null) return code;
                }
            }
            catch { }
            var created = NewReferenceCode();
            try
            {
                // Written without a byte order mark, unlike the reports, and with the code on the
                // first line where ReferenceFor looks for it.
                File.WriteAllText(file, created + "\r\n\r\nThe reference code of this AyaNova move: its reports carry it, so AyaNova support can tell which move you mean.\r\n", new UTF8Encoding(false));
            }
            catch { /* the code still shows in the report itself for this pass */ }
            return created;
        }

        static string NewReferenceCode()
        {
            const string chars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"; // no 0/1/I/O: readable aloud
            var bytes = new byte[8];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var sb = new StringBuilder("MV-");
            // Each random byte maps to one of 32 characters by modulo. Since 256 is a multiple of
            // 32, every character is equally likely; byte 200 gives 200 % 32 = 8, which is 'A'. A
            // dash goes in after the fourth character.
            for (var i = 0; i < 8; i++) { if (i == 4) sb.Append('-'); sb.Append(chars[bytes[i] % chars.Length]); }
            return sb.ToString();
        }
    }
}
