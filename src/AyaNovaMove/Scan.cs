/*
 * Counts what a working copy of the AyaNova 7 database holds and writes it up as a plain-text
 * report. Run opens the database from the settings and counts each kind of record in Kinds, plus
 * work order items and lines. It then totals the wiki files and lists those past the hosted
 * per-file limit, sorts every linked document address with V8.ClassifyDoc, and reads the custom
 * reports through V7Reports, telling the caller each stage through progress. The result holds only
 * counts and lists; ToText later turns them into the report, adding a file-space section only for
 * a hosted target. Size and HostedFit are the shared ways of putting byte counts into words.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using AyaNova.PlugIn.V8;
using GARRATO.AyaNova.BLL;
using GARRATO.Data;
using GARRATO.Profile;

namespace AyaNovaMove
{
    // What's in the working copy of the AyaNova 7 database: how many records of each kind, the
    // wiki files, the linked documents and the custom reports. Made once per working copy, on the
    // engine thread, after the copy is open and signed in.
    public class Scan
    {
        /// <summary>
        /// One row of the record counts; ToText prints Label exactly as given here.
        /// </summary>
        public class Count
        {
            public string Label;
            public long Value;
        }

        /// <summary>
        /// When Type is set, the count filters AWORKORDER by AWORKORDERTYPE; when it is null, the
        /// whole table is counted.
        /// </summary>
        class Kind
        {
            public string Label;
            public string Table;
            public WorkorderTypes? Type; // set for the kinds that share AWORKORDER
        }

        // Every kind of record counted, in the order of the report. The labels are the plural names
        // the pages look the counts up by.
        static readonly Kind[] Kinds =
        {
            new Kind { Label = "Clients", Table = "ACLIENT" },
            new Kind { Label = "Head offices", Table = "AHEADOFFICE" },
            new Kind { Label = "Vendors", Table = "AVENDOR" },
            new Kind { Label = "Contracts", Table = "ACONTRACT" },
            new Kind { Label = "Projects", Table = "APROJECT" },
            new Kind { Label = "Units", Table = "AUNIT" },
            new Kind { Label = "Unit models", Table = "AUNITMODEL" },
            new Kind { Label = "Loan items", Table = "ALOANITEM" },
            new Kind { Label = "Parts", Table = "APART" },
            new Kind { Label = "Purchase orders", Table = "APURCHASEORDER" },
            new Kind { Label = "Inventory adjustments", Table = "AINVENTORYADJUSTMENT" },
            new Kind { Label = "Service work orders", Table = "AWORKORDER", Type = WorkorderTypes.Service },
            new Kind { Label = "Quotes", Table = "AWORKORDER", Type = WorkorderTypes.Quote },
            new Kind { Label = "Preventive maintenance", Table = "AWORKORDER", Type = WorkorderTypes.PreventiveMaintenance },
            new Kind { Label = "Service requests", Table = "ACLIENTSERVICEREQUEST" },
            new Kind { Label = "Schedule markers", Table = "ASCHEDULEMARKER" },
            new Kind { Label = "Memos", Table = "AMEMO" },
            new Kind { Label = "Rates", Table = "ARATE" },
            new Kind { Label = "Tax codes", Table = "ATAXCODE" },
            new Kind { Label = "Users", Table = "AUSER" }
        };

        /// <summary>
        /// Items and lines are counted apart from Kinds and printed after them under these labels.
        /// </summary>
        const string ItemsLabel = "Work order items";
        const string LinesLabel = "Work order lines (labor, parts, travel)";

        /// <summary>
        /// Kept only to be named in the report; a null copy file is worded as a separate database
        /// on the same SQL Server.
        /// </summary>
        string _copyFile;
        string _workFolder;

        public List<Count> Records { get; private set; }
        public long WorkOrderItems { get; private set; }
        public long WorkOrderLines { get; private set; }

        public long WikiFiles { get; private set; }
        public long WikiFileBytes { get; private set; }
        /// <summary>
        /// Names of wiki files larger than V8.HostedFileLimit, in name order.
        /// </summary>
        public List<string> WikiFilesTooLarge { get; private set; }

        /// <summary>
        /// Every row of AASSIGNEDDOC; the found, missing, web and folder figures together add up to
        /// this.
        /// </summary>
        public long AssignedDocs { get; private set; }
        public long AssignedDocFilesFound { get; private set; }
        public long AssignedDocFileBytes { get; private set; }
        public List<string> AssignedDocsTooLarge { get; private set; }
        /// <summary>
        /// Addresses exactly as stored, empty ones included, of documents that are neither web
        /// links, folders nor files found here.
        /// </summary>
        public List<string> AssignedDocsMissing { get; private set; }
        public long AssignedDocWebLinks { get; private set; }
        public long AssignedDocFolderLinks { get; private set; }

        public V7Reports Reports { get; private set; }

        public static Scan Run(AyaNovaConnectionSettings settings, string copyFile, string workFolder, Action<string> progress)
        {
            // A null progress becomes a callback that does nothing, so every step below can call
            // it.
            progress = progress ?? (_ => { });
            var db = GARRATODatabaseFactory.CreateDatabase(settings);
            var scan = new Scan
            {
                _copyFile = copyFile,
                _workFolder = workFolder,
                Records = new List<Count>(),
                WikiFilesTooLarge = new List<string>(),
                AssignedDocsTooLarge = new List<string>(),
                AssignedDocsMissing = new List<string>()
            };

            progress("Counting records...");
            foreach (var kind in Kinds)
            {
                // The table name comes only from Kinds, and only the work order type goes as a
                // parameter. For example, Quotes gives SELECT COUNT(*) FROM AWORKORDER WHERE
                // AWORKORDERTYPE = @Type.
                var sql = "SELECT COUNT(*) FROM " + kind.Table + (kind.Type == null ? "" : " WHERE AWORKORDERTYPE = @Type");
                scan.Records.Add(new Count { Label = kind.Label, Value = CountOf(db, sql, kind.Type) });
            }
            scan.WorkOrderItems = CountOf(db, "SELECT COUNT(*) FROM AWORKORDERITEM", null);
            // Labor, part and travel rows are added into one figure.
            foreach (var table in new[] { "AWORKORDERITEMLABOR", "AWORKORDERITEMPART", "AWORKORDERITEMTRAVEL" })
                scan.WorkOrderLines += CountOf(db, "SELECT COUNT(*) FROM " + table, null);

            progress("Counting the wiki files...");
            // Summed as BIGINT: SQL Server sums an INTEGER column as one, which overflows past 2 GB.
            var files = db.ExecuteDataSet(CommandType.Text, "SELECT COUNT(*), SUM(CAST(AFILESIZE AS BIGINT)) FROM AFILE").Tables[0].Rows[0];
            // COUNT(*) always gives a number, but SUM over an empty table gives NULL, so only the
            // byte total needs the DBNull check.
            scan.WikiFiles = Convert.ToInt64(files[0]);
            scan.WikiFileBytes = files[1] == DBNull.Value ? 0 : Convert.ToInt64(files[1]);
            var large = db.GetSqlStringCommandWrapper("SELECT ANAME FROM AFILE WHERE AFILESIZE > @Limit ORDER BY ANAME");
            // The same limit the files pass applies, so this list names the wiki files a move to a
            // hosted target would set aside for size.
            large.AddInParameter("@Limit", DbType.Int64, V8.HostedFileLimit);
            foreach (DataRow row in db.ExecuteDataSet(large).Tables[0].Rows)
                scan.WikiFilesTooLarge.Add(Convert.ToString(row[0]));

            progress("Looking at the linked documents...");
            var docs = db.ExecuteDataSet(CommandType.Text, "SELECT AURL FROM AASSIGNEDDOC").Tables[0].Rows;
            scan.AssignedDocs = docs.Count;
            for (int i = 0; i < docs.Count; i++)
            {
                // Each one is looked for on disk, which can be slow on a network share, so the
                // page hears how far along it is.
                if (i > 0 && i % 200 == 0)
                    progress("Looking at the linked documents: " + i.ToString("N0") + " of " + docs.Count.ToString("N0") + "...");
                // A null address is read as empty, which ClassifyDoc reports as Missing and the
                // report prints as "(no address)".
                var url = docs[i][0] == DBNull.Value ? "" : Convert.ToString(docs[i][0]);
                long size;
                switch (V8.ClassifyDoc(url, out size))
                {
                    case V8.DocLinkKind.File:
                        scan.AssignedDocFilesFound++;
                        scan.AssignedDocFileBytes += size;
                        // Only found files have a size, so a missing document never appears in the
                        // too-large list.
                        if (size > V8.HostedFileLimit) scan.AssignedDocsTooLarge.Add(url);
                        break;
                    case V8.DocLinkKind.Missing:
                        scan.AssignedDocsMissing.Add(url);
                        break;
                    case V8.DocLinkKind.Web:
                        scan.AssignedDocWebLinks++;
                        break;
                    case V8.DocLinkKind.Folder:
                        scan.AssignedDocFolderLinks++;
                        break;
                }
            }

            progress("Reading the custom reports...");
            // Read last; ToText prints the reports' text after every other section.
            scan.Reports = V7Reports.Run(db, workFolder, progress);
            return scan;
        }

        static long CountOf(GARRATODatabase db, string sql, WorkorderTypes? type)
        {
            var command = db.GetSqlStringCommandWrapper(sql);
            if (type != null) command.AddInParameter("@Type", DbType.Int32, (int)type.Value);
            return Convert.ToInt64(db.ExecuteScalar(command));
        }

        // For example "512 bytes", "1.5 KB", "12.3 MB", "250 MB", "25 GB".
        public static string Size(long bytes)
        {
            // Under 1 KB the exact count is shown: 1 gives "1 byte", 512 gives "512 bytes".
            if (bytes < 1024) return bytes.ToString("N0") + (bytes == 1 ? " byte" : " bytes");
            string[] units = { "KB", "MB", "GB" };
            // Starts in KB; for example, 1536 bytes is 1.5, stays in KB and reads "1.5 KB".
            double value = bytes / 1024.0;
            int unit = 0;
            // A unit up as soon as the rounded figure would reach 1024, so 1048575 bytes reads
            // "1 MB" rather than "1024 KB".
            while (unit < units.Length - 1 && Math.Round(value) >= 1024)
            {
                // GB is the last unit, so anything bigger stays in GB: 5 × 1024⁴ bytes reads
                // "5,120 GB".
                value /= 1024;
                unit++;
            }
            // One decimal below 100, where it tells something; none from 100 up.
            return value.ToString(value < 100 ? "0.#" : "N0") + " " + units[unit];
        }

        // What this much in files takes on a hosted server: its plan's file space, and the most it
        // takes in one file.
        public static string HostedFit(long bytes)
        {
            // With the hosted limit, 26214400 bytes divides to exactly 25600 KB, which moves up to
            // 25 MB, so the sentence ends "each file at most 25 MB.".
            return Size(bytes) + " of the file space in your plan, each file at most " + Size(V8.HostedFileLimit) + ".";
        }

        /// <summary>
        /// Writes the sections in a fixed order, each ending in a blank line: records, wiki files,
        /// linked documents, file space for a hosted target only, then the custom reports.
        /// </summary>
        public string ToText(V7Config config, TargetKind target)
        {
            var sb = new StringBuilder();
            sb.AppendLine("AyaNova move: what's in your AyaNova 7");
            // Local time, to the minute.
            sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine();
            sb.AppendLine("Database: " + config.DescribeForPeople());
            sb.AppendLine("Read from a working copy: " + (_copyFile ?? "a separate database on the same SQL Server"));
            sb.AppendLine("Working folder: " + _workFolder);
            sb.AppendLine();

            sb.AppendLine("RECORDS");
            foreach (var count in Records)
                sb.AppendLine(Line(count.Label, count.Value));
            // Items and lines follow the kinds in the same column layout.
            sb.AppendLine(Line(ItemsLabel, WorkOrderItems));
            sb.AppendLine(Line(LinesLabel, WorkOrderLines));
            sb.AppendLine();

            sb.AppendLine("WIKI FILES (kept in the AyaNova database)");
            // Singular only for exactly one file, so 0 reads "0 files".
            sb.AppendLine("  " + WikiFiles.ToString("N0") + (WikiFiles == 1 ? " file, " : " files, ") + Size(WikiFileBytes));
            List("Larger than " + Size(V8.HostedFileLimit) + ", the most a hosted AyaNova server accepts in one file", WikiFilesTooLarge, sb);
            sb.AppendLine();

            sb.AppendLine("LINKED DOCUMENTS");
            sb.AppendLine(Line("Links", AssignedDocs));
            // The byte total covers found files only.
            sb.AppendLine(Line("Files found from this computer", AssignedDocFilesFound) + "  (" + Size(AssignedDocFileBytes) + ")");
            sb.AppendLine(Line("Web addresses", AssignedDocWebLinks));
            sb.AppendLine(Line("Folders", AssignedDocFolderLinks));
            sb.AppendLine(Line("Files not found", AssignedDocsMissing.Count));
            List("Not found from this computer (a drive letter or share may be missing here)", AssignedDocsMissing, sb);
            List("Larger than " + Size(V8.HostedFileLimit) + ", the most a hosted AyaNova server accepts in one file", AssignedDocsTooLarge, sb);
            sb.AppendLine();

            // Only a hosted target gets this section, since the total is weighed against a plan's
            // file space.
            if (target == TargetKind.Hosted)
            {
                // Missing documents add nothing, having no size; folders and web links aren't
                // counted either.
                long all = WikiFileBytes + AssignedDocFileBytes;
                sb.AppendLine("FILE SPACE");
                sb.AppendLine("  Wiki files and linked files together: " + Size(all));
                sb.AppendLine("  Hosted by us: " + HostedFit(all));
                sb.AppendLine();
            }

            if (Reports != null) Reports.AppendText(sb);
            return sb.ToString();
        }

        static string Line(string label, long value)
        {
            // The label is padded to 44 characters and the value right-aligned in 10, so 1234
            // prints as "     1,234" and the counts line up.
            return "  " + label.PadRight(44) + value.ToString("N0").PadLeft(10);
        }

        static void List(string heading, List<string> items, StringBuilder sb)
        {
            // An empty list writes nothing, not even its heading.
            if (items.Count == 0) return;
            sb.AppendLine("  " + heading + ":");
            foreach (var item in items)
                sb.AppendLine("    " + (item.Length == 0 ? "(no address)" : item));
        }
    }
}
