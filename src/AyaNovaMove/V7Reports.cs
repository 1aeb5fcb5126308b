/*
 * Reads every report stored in a v7 database and skips those whose content hash matches a shipped
 * sample. Each remaining report is written to its own numbered folder as raw layout, parsed parts,
 * scripts, pictures, a field list and a report.md, with a README.md index above them. Run is the
 * entry point. It calls Read, which loads the sample table and the group and region names, sorts
 * each report row into unchanged, found or unreadable, then calls WriteReport for each found
 * report in name order and WriteIndex last. Results pile up on the instance, and AppendText,
 * SummaryLine, CountPhrase and SupportLine read them after Run returns. A failure on one report is
 * recorded and the loop goes on; only an exception outside the per-report handlers sets Failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GARRATO.AyaNova.BLL;
using GARRATO.Data;

namespace AyaNovaMove
{
    // AyaNova 8 makes its reports a different way (HTML templates with a data script), so
    // AyaNova 7 reports are NOT moved: every report of yours is written out instead, to a
    // folder of its own, to convert to AyaNova 8 reports by hand. A report an AyaNova 7
    // sample held unchanged is skipped: AyaNova 8 comes with its own samples.
    public class V7Reports
    {
        /// <summary>
        /// Name of the subfolder Read creates inside the work folder; Folder holds the combined
        /// path.
        /// </summary>
        public const string FolderName = "v7 custom reports";
        /// <summary>
        /// Cited in both README.md and each report.md as the place to look up field equivalents.
        /// </summary>
        public const string ConversionPage = "https://manual.example/docs/report-v7-conversion/";

        /// <summary>
        /// One report that was written out. Folder is the full path of its own numbered folder, and
        /// ReportKey is the data source name that FieldList and report.md use.
        /// </summary>
        public class Item
        {
            public string Name;
            public string ReportKey;
            public string Folder;
            public string SampleName; // set when this is an edited copy of one of AyaNova 7's sample reports
        }

        /// <summary>
        /// A report that passed the sample check, held with its content bytes between the reading
        /// pass and the writing pass. SampleName is non-null when its id matched a sample but its
        /// hash did not.
        /// </summary>
        private class Found
        {
            public Report Report;
            public byte[] Content;
            public string SampleName;
        }

        /// <summary>
        /// Only reports whose WriteReport finished are added, in the culture-aware,
        /// case-insensitive name order Read sorts them into.
        /// </summary>
        public List<Item> Written = new List<Item>();
        /// <summary>
        /// Entries are "id: message" from the reading pass and "name: message" from the writing
        /// pass, each with the innermost exception's message.
        /// </summary>
        public List<string> Unreadable = new List<string>();
        /// <summary>
        /// Every AREPORT row is counted, readable or not. After a normal Read, Total equals
        /// Written.Count + StockUnchanged + Unreadable.Count, which SummaryLine relies on.
        /// </summary>
        public int Total;
        public int StockUnchanged;
        /// <summary>
        /// Set as soon as Read reaches the writing pass, which happens when any report was found or
        /// any row was unreadable.
        /// </summary>
        public string Folder; // null when nothing was written out
        public string Failure; // null unless the reports could not be read at all

        // How many of the ones written out are edited copies of an AyaNova 7 sample report.
        public int EditedSamples { get { return Written.Count(i => i.SampleName != null); } }

        // AyaNova 7's sample reports, read from the V7StockReports.txt resource: each report's
        // Id, its name and the sha-256 of its stored content as shipped.
        private class Stock
        {
            public string Name;
            /// <summary>
            /// One id can carry several hashes because the stock file may list it on more than one
            /// line. Case is ignored because Sha256 produces lowercase hex.
            /// </summary>
            public HashSet<string> Hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Every text file here is written as UTF-8 without a byte order mark.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        // AyaNova 7's own assemblies. Any other assembly named in a report's script
        // references is listed in the folder's report.md.
        private static readonly HashSet<string> V7OwnAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GARRATO.AyaNova.BLL.dll", "CSLA.dll", "CSLA.Core.Bindablebase.dll", "GARRATO.Data.dll",
            "GARRATO.Profile.dll", "CSLA.Server.DataPortal.dll"
        };

        /// <summary>
        /// Builds a plain-text block for a larger summary. The indented list follows Written's name
        /// order.
        /// </summary>
        public void AppendText(StringBuilder sb)
        {
            sb.AppendLine("REPORTS (AyaNova 8 reports are made differently: your own are written out to convert)");
            sb.AppendLine("  " + SummaryLine(true));
            foreach (var item in Written)
                sb.AppendLine("    " + item.Name + "  (" + item.ReportKey
                    + (item.SampleName == null ? "" : "; edited v7 sample") + ")");
            // With nothing written, SummaryLine already explains the unchanged samples, so this
            // line would only repeat it.
            if (Written.Count > 0 && StockUnchanged > 0)
                sb.AppendLine("  " + Plural(StockUnchanged, "unchanged v7 sample report", "unchanged v7 sample reports")
                    + " not written out (AyaNova 8 has its own).");
            foreach (var u in Unreadable)
                sb.AppendLine("  Couldn't be read: " + u);
        }

        /// <summary>
        /// Must run after Read has set Folder and filled Written and Unreadable; Read calls it
        /// last.
        /// </summary>
        private void WriteIndex()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Your AyaNova 7 custom reports");
            sb.AppendLine();
            // Local time of the machine running the move.
            sb.AppendLine("Written by AyaNova move on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " from a copy of your AyaNova 7 database.");
            sb.AppendLine();
            sb.AppendLine("AyaNova 8 reports are made differently (HTML templates with a data script), so AyaNova 7 reports");
            sb.AppendLine("aren't moved. Each folder here holds one of your reports as AyaNova 7 stored it, laid out to read:");
            sb.AppendLine("start with its report.md. Use it as a starting point for a similar report in AyaNova 8. AyaNova 8's");
            sb.AppendLine("data is organized differently, so the new report won't always match the old one exactly, and some");
            sb.AppendLine("parts may need doing another way. You can give a folder to an AI assistant to draft an AyaNova 8");
            sb.AppendLine("report from it, or send it to AyaNova support.");
            sb.AppendLine();
            sb.AppendLine("Which AyaNova 7 field is which in AyaNova 8, and how to convert a report step by step:");
            sb.AppendLine("\"Converting AyaNova 7 reports\" in the AyaNova manual, " + ConversionPage);
            sb.AppendLine();
            if (Written.Count > 0)
            {
                // The table appears only if something was written. Its first column is the
                // folder's own name, such as "03 Invoice".
                sb.AppendLine("| Folder | Report | v7 data source | |");
                sb.AppendLine("|---|---|---|---|");
                foreach (var item in Written)
                    sb.AppendLine("| " + Cell(Path.GetFileName(item.Folder)) + " | " + Cell(item.Name) + " | " + Cell(item.ReportKey)
                        + " | " + (item.SampleName == null ? "your own" : "edited copy of the sample \"" + Cell(item.SampleName) + "\"") + " |");
                sb.AppendLine();
            }
            if (StockUnchanged > 0)
            {
                sb.AppendLine(Plural(StockUnchanged, "other report is an AyaNova 7 sample", "other reports are AyaNova 7 samples") + ", unchanged: not written out (AyaNova 8 comes with its own sample reports).");
                sb.AppendLine();
            }
            if (Unreadable.Count > 0)
            {
                sb.AppendLine("Couldn't be read:");
                sb.AppendLine();
                // OneLine keeps a multi-line error message on a single bullet.
                foreach (var u in Unreadable) sb.AppendLine("- " + OneLine(u));
                sb.AppendLine();
            }
            // Overwrites any README.md already in the folder.
            File.WriteAllText(Path.Combine(Folder, "README.md"), sb.ToString(), Utf8);
        }

        /// <summary>
        /// Chooses among four cases. If reading failed, it gives the failure message. If nothing
        /// was written, there are three wordings: no reports at all; every readable report is an
        /// unchanged sample; or some were neither. Otherwise it gives the count to convert. For
        /// example, Total 5, Unreadable 1, StockUnchanged 4 gives (5-1)==4, so the text is "No
        /// custom reports: the 4 reports in AyaNova 7 are its unchanged samples. 1 report couldn't
        /// be read."
        /// </summary>
        public string SummaryLine(bool withFolder = true)
        {
            if (Failure != null) return "The AyaNova 7 reports couldn't be read: " + Failure;
            // Begins with a space so it can be appended directly after the sentence's period.
            var noun = Unreadable.Count == 0 ? "" : " " + Plural(Unreadable.Count, "report", "reports") + " couldn't be read.";
            if (Written.Count == 0)
                return (Total == 0 ? "No reports in AyaNova 7."
                    : (Total - Unreadable.Count) == StockUnchanged ? "No custom reports: " + (StockUnchanged == 1 ? "the 1 report in AyaNova 7 is an unchanged sample." : "the " + StockUnchanged + " reports in AyaNova 7 are its unchanged samples.")
                    : "No custom reports.") + noun;
            // withFolder only matters here. With 3 written, 1 of them an edited sample, the result
            // is "3 custom reports to convert (1 an edited v7 sample); files in <Folder>."
            return CountPhrase(" to convert") + (withFolder ? "; files in " + Folder : "") + "." + noun;
        }

        /// <summary>
        /// The after text goes between the count and the edited-sample note. For example, " to
        /// convert" gives "2 custom reports to convert (2 edited v7 samples)".
        /// </summary>
        public string CountPhrase(string after = "")
        {
            var edited = EditedSamples;
            return Plural(Written.Count, "custom report", "custom reports") + after + (edited == 1 ? " (1 an edited v7 sample)" : edited == 0 ? "" : " (" + edited + " edited v7 samples)");
        }

        /// <summary>
        /// A compact one-line tally for support. Data sources are deduplicated and sorted, and are
        /// left out when nothing was written.
        /// </summary>
        public string SupportLine()
        {
            if (Failure != null) return "couldn't be read: " + Failure;
            return Written.Count + " to convert (" + EditedSamples + " edited samples), " + StockUnchanged + " unchanged samples, " + Unreadable.Count + " unreadable, of " + Total
                + (Written.Count == 0 ? "" : "; data sources: " + string.Join(", ", Written.Select(i => i.ReportKey).Distinct().OrderBy(k => k).ToArray()));
        }

        /// <summary>
        /// Read's exceptions never leave this method. The caller always gets an instance, whose
        /// counts may be partly filled if the failure came mid-way.
        /// </summary>
        public static V7Reports Run(GARRATODatabase db, string workFolder, Action<string> log)
        {
            // A null log becomes a no-op so Read can call it without checks.
            log = log ?? (_ => { });
            var r = new V7Reports();
            try { r.Read(db, workFolder, log); }
            catch (Exception e)
            {
                // Innermost unwraps wrapper exceptions so the stored message is the root cause.
                r.Failure = Innermost(e).Message;
                log("The AyaNova 7 reports couldn't be read: " + r.Failure);
            }
            return r;
        }

        /// <summary>
        /// Runs in two passes. The first reads and classifies every report row and keeps the
        /// content in memory. The second creates the folders, so nothing is created on disk when
        /// there is nothing to write.
        /// </summary>
        private void Read(GARRATODatabase db, string workFolder, Action<string> log)
        {
            // A missing or malformed stock resource throws here, which makes the whole run a
            // Failure.
            var stock = LoadStock();
            // Names swallows errors, so a missing table only means report.md shows braced Guids
            // instead of names.
            var groupNames = Names(db, "SELECT AID, ANAME FROM ASECURITYGROUP");
            var regionNames = Names(db, "SELECT AID, ANAME FROM AREGION");

            var found = new List<Found>();
            foreach (DataRow row in db.ExecuteDataSet(CommandType.Text, "SELECT AID FROM AREPORT").Tables[0].Rows)
            {
                // Counted before the try so unreadable rows still add to Total.
                Total++;
                // Stays Guid.Empty if ToGuid throws, so the Unreadable entry falls back to the raw
                // cell text.
                Guid id = Guid.Empty;
                try
                {
                    id = ToGuid(row[0]);
                    var report = Report.GetItem(id);
                    var content = report.GetReportContent().ToArray();
                    Stock sample; string sampleName = null;
                    // A report is treated as a sample only when its Id is in the stock table. An
                    // edited copy keeps the sample's name so it can be labelled as such.
                    if (stock.TryGetValue(id, out sample))
                    {
                        if (sample.Hashes.Contains(Sha256(content)))
                        {
                            StockUnchanged++;
                            // The continue inside the try skips adding the report to found.
                            continue;
                        }
                        sampleName = sample.Name;
                    }
                    found.Add(new Found { Report = report, Content = content, SampleName = sampleName });
                }
                catch (Exception e)
                {
                    Unreadable.Add((id == Guid.Empty ? Convert.ToString(row[0]) : id.ToString("B")) + ": " + Innermost(e).Message);
                }
            }
            // With nothing found and nothing unreadable, no folder and no README are made, and
            // Folder stays null.
            if (found.Count == 0 && Unreadable.Count == 0) return;

            Folder = Path.Combine(workFolder, FolderName);
            Directory.CreateDirectory(Folder);
            log("Writing out " + Plural(found.Count, "custom report", "custom reports") + " to convert...");

            // Zero-padding keeps folders sorted by number. For example, 7 reports give width 2
            // ("01".."07"), and 150 give width 3 ("001".."150").
            int width = found.Count < 100 ? 2 : found.Count.ToString().Length;
            int n = 0;
            // Sorted by display name using the current culture, ignoring case. Reports with the
            // same name still get separate folders because of the number prefix.
            foreach (var f in found.OrderBy(x => x.Report.Name, StringComparer.CurrentCultureIgnoreCase).ToArray())
            {
                // Incremented before the try, so a report that fails to write leaves a gap in the
                // numbering.
                n++;
                var item = new Item
                {
                    Name = f.Report.Name,
                    ReportKey = f.Report.ReportKey,
                    SampleName = f.SampleName,
                    Folder = Path.Combine(Folder, n.ToString().PadLeft(width, '0') + " " + SafeName(f.Report.Name)),
                };
                // A failure here leaves whatever files were already written in that report's
                // folder. The report goes to Unreadable and is not added to Written.
                try
                {
                    WriteReport(item, f, groupNames, regionNames);
                    Written.Add(item);
                }
                catch (Exception e)
                {
                    Unreadable.Add(f.Report.Name + ": " + Innermost(e).Message);
                }
            }
            // Runs even when every write failed, so the Unreadable list still reaches README.md.
            WriteIndex();
        }

        // One report's folder: the layout as stored, its readable parts, its scripts and
        // pictures, the data source's field list and report.md.
        private void WriteReport(Item item, Found f, Dictionary<Guid, string> groups, Dictionary<Guid, string> regions)
        {
            // The raw content is written first, so layout-original.txt exists even when parsing or
            // a later step fails.
            var dir = item.Folder;
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "layout-original.txt"), f.Content);

            V7Layout layout;
            // A layout that cannot be parsed does not stop the report. report.md is still built,
            // with a note explaining why its detail is missing.
            try { layout = V7Layout.Parse(f.Content); }
            catch (Exception e)
            {
                layout = new V7Layout();
                layout.Notes.Add("The layout couldn't be read (" + Innermost(e).Message + "): only layout-original.txt is written.");
            }
            if (layout.Trimmed != null)
                File.WriteAllText(Path.Combine(dir, layout.TrimmedFileName), layout.Trimmed, Utf8);

            var scriptFiles = new List<string>();
            if (layout.Scripts.Count > 0)
            {
                var scriptDir = Path.Combine(dir, "scripts");
                Directory.CreateDirectory(scriptDir);
                // Names are made unique per folder, so two scripts with the same name become
                // "X.cs" and "X (2).cs".
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var script in layout.Scripts)
                {
                    var file = Unique(used, SafeName(script.Name), ".cs");
                    // Line endings are normalized in two steps: CRLF to LF, then LF to CRLF. Mixed
                    // text such as "a\r\nb\nc" becomes "a\r\nb\r\nc" without doubling any CR.
                    File.WriteAllText(Path.Combine(scriptDir, file), script.Code.Replace("\r\n", "\n").Replace("\n", "\r\n"), Utf8);
                    // scriptFiles stays index-aligned with layout.Scripts, and ReportText pairs
                    // them by position.
                    scriptFiles.Add(file);
                }
            }

            var imageFiles = new List<string>();
            if (layout.Images.Count > 0)
            {
                var imageDir = Path.Combine(dir, "images");
                Directory.CreateDirectory(imageDir);
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var image in layout.Images)
                {
                    // The extension comes from the parsed image, so the file opens with a matching
                    // viewer.
                    var file = Unique(used, SafeName(image.Name), image.Extension);
                    File.WriteAllBytes(Path.Combine(imageDir, file), image.Bytes);
                    imageFiles.Add(file);
                }
            }

            // A null result means no embedded list for this data source. fields.txt then holds a
            // short explanation, and hasFields is false in report.md.
            var fields = FieldList(f.Report.ReportKey);
            File.WriteAllText(Path.Combine(dir, "fields.txt"), fields ?? "# No AyaNova 7.6 field list for the data source " + f.Report.ReportKey + ".\r\n"
                + "# The fields this layout uses are listed in report.md; layout-original.txt may hold the data set saved with it.\r\n", Utf8);
            // report.md is written last because it lists the script and image files named above.
            File.WriteAllText(Path.Combine(dir, "report.md"), ReportText(item, f.Report, layout, fields != null, scriptFiles, imageFiles, groups, regions), Utf8);
        }

        /// <summary>
        /// Builds report.md: a fixed header and property table, then sections that appear only when
        /// their layout lists are non-empty. Array rows are positional: bindings are control,
        /// property, field, format; summaries are control, function, over, format; data members are
        /// part, member; handlers are event, method.
        /// </summary>
        private static string ReportText(Item item, Report r, V7Layout layout, bool hasFields,
                               List<string> scriptFiles, List<string> imageFiles,
                               Dictionary<Guid, string> groups, Dictionary<Guid, string> regions)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# " + OneLine(r.Name));
            sb.AppendLine();
            sb.AppendLine(item.SampleName == null ? "A report made in your AyaNova 7."
                : "Your edited copy of the AyaNova 7 sample report \"" + OneLine(item.SampleName) + "\".");
            sb.AppendLine();
            sb.AppendLine("| | |");
            sb.AppendLine("|---|---|");
            sb.AppendLine("| v7 data source (ReportKey) | " + Cell(r.ReportKey) + (hasFields ? " (its fields: fields.txt)" : "") + " |");
            sb.AppendLine("| Active in AyaNova 7 | " + (r.Active ? "yes" : "no") + " |");
            sb.AppendLine("| Created | " + Cell(r.Created) + " |");
            sb.AppendLine("| Last changed | " + Cell(r.Modified) + " |");
            // An empty SecurityGroupID means no restriction. An id missing from the name map is
            // shown as a braced Guid.
            sb.AppendLine("| Who could run it | " + (r.SecurityGroupID == Guid.Empty ? "everyone allowed to run reports"
                : "security group " + Cell(groups.TryGetValue(r.SecurityGroupID, out var gn) ? gn : r.SecurityGroupID.ToString("B"))) + " |");
            if (r.RegionID != Guid.Empty)
                sb.AppendLine("| Region | " + Cell(regions.TryGetValue(r.RegionID, out var rn) ? rn : r.RegionID.ToString("B")) + " |");
            sb.AppendLine("| Layout | " + Cell(layout.Format ?? "not a format AyaNova move knows") + (layout.DevExpress == null ? "" : ", saved by DevExpress " + Cell(layout.DevExpress)) + " |");
            if (layout.ScriptLanguage != null)
                sb.AppendLine("| Script language | " + Cell(layout.ScriptLanguage) + " |");
            // Uppercase braced form, so the id can be matched against the database by eye.
            sb.AppendLine("| Report id | " + r.ID.ToString("B").ToUpperInvariant() + " |");
            sb.AppendLine();
            sb.AppendLine("AyaNova 8 reports are made differently (HTML templates with a data script), so AyaNova 7 reports");
            sb.AppendLine("aren't moved. This folder holds this report as AyaNova 7 stored it, laid out to read: a starting");
            sb.AppendLine("point for a similar report in AyaNova 8. AyaNova 8's data is organized differently, so the new");
            sb.AppendLine("report won't always match this one exactly.");
            sb.AppendLine();
            sb.AppendLine("Which AyaNova 7 field is which in AyaNova 8: \"Converting AyaNova 7 reports\" in the AyaNova manual,");
            sb.AppendLine(ConversionPage + " (the section for " + r.ReportKey + ").");
            sb.AppendLine();
            sb.AppendLine("## Files");
            sb.AppendLine();
            sb.AppendLine("- `report.md`: this summary.");
            sb.AppendLine("- `layout-original.txt`: the layout exactly as AyaNova 7 stored it.");
            if (layout.Trimmed != null)
                sb.AppendLine("- `" + layout.TrimmedFileName + "`: " + layout.TrimmedDescription);
            sb.AppendLine(hasFields ? "- `fields.txt`: every field the v7 data source " + r.ReportKey + " gives a report (AyaNova 7.6), with its type."
                : "- `fields.txt`: no field list for this data source; see the bindings below.");
            if (scriptFiles.Count > 0)
                sb.AppendLine("- `scripts\\`: the report's scripts (" + (layout.ScriptLanguage ?? "C#") + "), one file each.");
            if (imageFiles.Count > 0)
                sb.AppendLine("- `images\\`: its pictures (a logo, for example).");
            sb.AppendLine();

            // Page setup is shown only for a layout format the parser recognized.
            if (layout.Format != null)
                AppendPageSetup(sb, layout);

            if (layout.DataMembers.Count > 0)
            {
                sb.AppendLine("## Data members (which list each part of the report repeats over)");
                sb.AppendLine();
                sb.AppendLine("| Part | Data member |");
                sb.AppendLine("|---|---|");
                // Cell escapes pipes and line breaks so values cannot break the Markdown table.
                foreach (var d in layout.DataMembers) sb.AppendLine("| " + Cell(d[0]) + " | " + Cell(d[1]) + " |");
                sb.AppendLine();
            }
            if (layout.Bindings.Count > 0)
            {
                sb.AppendLine("## Fields shown (bindings)");
                sb.AppendLine();
                sb.AppendLine("| Control | Property | Field | Format |");
                sb.AppendLine("|---|---|---|---|");
                foreach (var b in layout.Bindings) sb.AppendLine("| " + Cell(b[0]) + " | " + Cell(b[1]) + " | " + Cell(b[2]) + " | " + Cell(b[3]) + " |");
                sb.AppendLine();
            }
            if (layout.ColumnReads.Count > 0)
            {
                sb.AppendLine("## Fields read by the scripts");
                sb.AppendLine();
                foreach (var c in layout.ColumnReads) sb.AppendLine("- " + c);
                sb.AppendLine();
            }

            if (layout.Bands.Count > 0)
                AppendBands(sb, layout);

            if (layout.Prints.Count > 0)
                AppendPrints(sb, layout);

            if (layout.Summaries.Count > 0)
            {
                sb.AppendLine("## Totals and other summaries");
                sb.AppendLine();
                sb.AppendLine("| Control | Function | Over | Format | In band |");
                sb.AppendLine("|---|---|---|---|---|");
                foreach (var s in layout.Summaries)
                    sb.AppendLine("| " + Cell(s[0]) + " | " + Cell(s[1]) + " | " + Cell(s[2]) + " | " + Cell(s[3])
                        + " | " + Cell(layout.BandOf(s[0]) ?? "") + " |");
                sb.AppendLine();
                sb.AppendLine("Over: Report = the whole report (in a detail report, all of its records), Group = each group (where the band");
                sb.AppendLine("has no group header: each time its detail report prints, for example once per work order item), Page = each");
                sb.AppendLine("page. The band it is in is under \"Report structure\" above. The field summed is the control's binding above.");
                sb.AppendLine("A format such as {0:$0.00} writes the currency sign itself; {0:c} uses the computer's currency.");
                sb.AppendLine();
            }

            if (scriptFiles.Count > 0 || layout.Handlers.Count > 0)
            {
                sb.AppendLine("## Scripts");
                sb.AppendLine();
                sb.AppendLine("A script runs when its part of the report prints (BeforePrint), after it prints (AfterPrint) or when a total is worked out (SummaryCalculated).");
                sb.AppendLine();
                // Relies on scriptFiles[i] having been written from layout.Scripts[i].
                for (int i = 0; i < scriptFiles.Count; i++)
                    sb.AppendLine("- `scripts\\" + scriptFiles[i] + "`: " + Cell(layout.Scripts[i].Name) + ", " + Plural(Lines(layout.Scripts[i].Code), "line", "lines"));
                if (layout.Handlers.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Events handled by a method in the report's ScriptsSource" + (scriptFiles.Count > 0 ? " (`scripts\\ScriptsSource.cs`)" : "") + ":");
                    sb.AppendLine();
                    sb.AppendLine("| Event | Method |");
                    sb.AppendLine("|---|---|");
                    foreach (var h in layout.Handlers) sb.AppendLine("| " + Cell(h[0]) + " | " + Cell(h[1]) + " |");
                }
                sb.AppendLine();
            }

            // ScriptReferences also lists AyaNova 7's own DLLs; keep only the extra ones.
            var extra = (layout.ScriptReferences ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0 && !V7OwnAssemblies.Contains(Path.GetFileName(s))).ToList();
            // Path.GetFileName lets a full path to one of the own assemblies still match the set,
            // so only genuinely extra references are listed.
            if (extra.Count > 0)
            {
                sb.AppendLine("The scripts also use " + (extra.Count == 1 ? "this program file" : "these program files")
                    + ", beyond AyaNova 7's own (their code isn't in this folder): " + Cell(string.Join("; ", extra)));
                sb.AppendLine();
            }

            if (imageFiles.Count > 0)
            {
                sb.AppendLine("## Images");
                sb.AppendLine();
                for (int i = 0; i < imageFiles.Count; i++)
                    sb.AppendLine("- `images\\" + imageFiles[i] + "`: " + Cell(layout.Images[i].Name) + ", " + Scan.Size(layout.Images[i].Bytes.Length));
                sb.AppendLine();
            }

            if (layout.Notes.Count > 0)
            {
                sb.AppendLine("## Notes");
                sb.AppendLine();
                foreach (var note in layout.Notes) sb.AppendLine("- " + note);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        // Each band is listed under the band that holds it, indented by depth, so the
        // indentation shows what contains what.
        private static void AppendBands(StringBuilder sb, V7Layout layout)
        {
            // The walk starts from bands with no parent and recurses by name, so nesting shows as
            // two spaces per level.
            sb.AppendLine("## Report structure (bands)");
            sb.AppendLine();
            sb.AppendLine("Each band is a part of the report that prints at a set time; a band inside another prints within it.");
            sb.AppendLine("A group header and footer of the same level belong together; a higher level is an outer group. A group");
            sb.AppendLine("header with no fields to group by prints once above the records it heads (column headings, for example).");
            sb.AppendLine();
            // Maps each band name to the controls that hold summaries in it. Controls with no band
            // collect under "".
            var totals = layout.Summaries.GroupBy(s => layout.BandOf(s[0]) ?? "").ToDictionary(g => g.Key, g => g.Select(s => s[0]).ToList());
            // A null Parent is keyed as "" so top-level bands are the children of "". Looking up a
            // name with no children returns an empty sequence, which ends the recursion.
            var children = layout.Bands.ToLookup(b => b.Parent ?? "");
            // Declared null first so the lambda can refer to itself when recursing.
            Action<string, int> write = null;
            write = (parent, depth) =>
            {
                foreach (var b in children[parent])
                {
                    var desc = new List<string> { BandKind(b.Type) + (b.Level == null ? "" : ", level " + Cell(b.Level)) };
                    var dm = layout.DataMembers.FirstOrDefault(d => d[0] == b.Name);
                    if (dm != null) desc.Add("repeats over " + Cell(dm[1]));
                    if (b.GroupFields != null) desc.Add("grouped by " + Cell(b.GroupFields));
                    // BeforeBand and AfterBand get plain wording; any other value is shown as
                    // stored.
                    if (b.PageBreak != null) desc.Add(b.PageBreak == "BeforeBand" ? "starts a new page" : b.PageBreak == "AfterBand" ? "new page after it" : "page break " + Cell(b.PageBreak));
                    if (b.Hidden) desc.Add("hidden: prints nothing (unless a script shows it)");
                    List<string> ts;
                    if (totals.TryGetValue(b.Name, out ts)) desc.Add("totals: " + Cell(string.Join(", ", ts)));
                    sb.AppendLine(new string(' ', depth * 2) + "- `" + Cell(b.Name) + "`: " + string.Join("; ", desc));
                    // The depth limit of 20 bounds the recursion even if parent names loop back on
                    // each other.
                    if (depth < 20) write(b.Name, depth + 1);
                }
            };
            write("", 0);
            sb.AppendLine();
        }

        // The page itself: paper, orientation and margins.
        private static void AppendPageSetup(StringBuilder sb, V7Layout l)
        {
            // A missing unit is read as hundredths of an inch. Paper names are only guessed from
            // sizes in that unit.
            bool hundredths = (l.ReportUnit ?? "HundredthsOfAnInch") == "HundredthsOfAnInch";
            double? w = null, h = null;
            if (l.PageWidth.HasValue && l.PageHeight.HasValue)
            {
                // Sorting the two sides means a stored 1100 x 850 page is still recognized: w 850
                // and h 1100 match Letter.
                w = Math.Min(l.PageWidth.Value, l.PageHeight.Value); // the width of the page as printed
                h = Math.Max(l.PageWidth.Value, l.PageHeight.Value);
            }

            string paper;
            // A named paper kind wins unless it is Custom. With no size at all, Letter is assumed.
            if (l.PaperKind != null && l.PaperKind != "Custom") paper = l.PaperKind;
            else if (!w.HasValue) paper = "Letter";
            else if (hundredths && w == 850 && h == 1100) paper = "Letter";
            else if (hundredths && w == 850 && h == 1400) paper = "Legal";
            else if (hundredths && w == 827 && h == 1169) paper = "A4";
            else paper = "a custom size";

            sb.AppendLine("## Page setup");
            sb.AppendLine();
            sb.AppendLine("| | |");
            sb.AppendLine("|---|---|");
            // The first length has no unit so the text reads "8.5 x 11 in".
            sb.AppendLine("| Paper | " + Cell(paper) + (!w.HasValue ? "" : ", " + Length(l, w.Value, false) + " x " + Length(l, h.Value, true)) + " |");
            // In landscape, the long side is reported as the width.
            sb.AppendLine("| Orientation | " + (l.Landscape ? "landscape" : "portrait")
                + (!w.HasValue ? "" : l.Landscape ? ": the page is " + Length(l, h.Value, true) + " wide and " + Length(l, w.Value, true) + " high" : ": the page is " + Length(l, w.Value, true) + " wide and " + Length(l, h.Value, true) + " high") + " |");
            // With no stored margins, 100 on each side is assumed, which is 1 inch in hundredths.
            var m = l.Margins ?? new[] { 100.0, 100, 100, 100 }; // left, right, top, bottom
            sb.AppendLine("| Margins | left " + Length(l, m[0], true) + ", right " + Length(l, m[1], true)
                + ", top " + Length(l, m[2], true) + ", bottom " + Length(l, m[3], true) + " |");
            sb.AppendLine("| Positions and sizes in this layout | " + UnitWords(l) + " |");
            sb.AppendLine();
        }

        // The report's unit is kept as stored ("HundredthsOfAnInch", "TenthsOfAMillimeter"
        // or another) and converted for reading.
        private static string Length(V7Layout l, double v, bool unit)
        {
            // Uses invariant culture so decimals always use a dot. For example, 850 hundredths
            // gives "8.5 in", 2100 tenths of a millimeter gives "210 mm", and an unknown unit
            // keeps the raw number with the unit's name.
            switch (l.ReportUnit ?? "HundredthsOfAnInch")
            {
                case "HundredthsOfAnInch": return (v / 100).ToString("0.##", Inv) + (unit ? " in" : "");
                case "TenthsOfAMillimeter": return (v / 10).ToString("0.#", Inv) + (unit ? " mm" : "");
                default: return v.ToString("0.##", Inv) + (unit ? " (" + Cell(l.ReportUnit) + ")" : "");
            }
        }

        private static string UnitWords(V7Layout l)
        {
            // An unknown unit is shown by its stored name.
            switch (l.ReportUnit ?? "HundredthsOfAnInch")
            {
                case "HundredthsOfAnInch": return "hundredths of an inch (100 = 1 inch)";
                case "TenthsOfAMillimeter": return "tenths of a millimeter (10 = 1 mm)";
                default: return Cell(l.ReportUnit);
            }
        }

        // What each band prints, grouped into lines top to bottom and each line left to
        // right, so column headings read in the order of the fields under them.
        private static void AppendPrints(StringBuilder sb, V7Layout l)
        {
            // Bands are taken in layout order, and bands that print nothing get no section.
            sb.AppendLine("## What each band prints");
            sb.AppendLine();
            sb.AppendLine("Every label, table cell, page number, check box and picture, band by band: fixed text in quotes, a field");
            sb.AppendLine("by its name. Lines run top to bottom and each line left to right, so column headings come in the same");
            sb.AppendLine("order as the fields under them. Left, top and width are from the band's top left corner, in " + UnitWords(l) + ".");
            sb.AppendLine();
            foreach (var b in l.Bands)
            {
                // Sorting by top, then left, lets controls be grouped into lines in a single pass.
                var items = l.Prints.Where(p => p.Band == b.Name).OrderBy(p => p.Top).ThenBy(p => p.Left).ToList();
                if (items.Count == 0) continue;
                var rows = new List<List<V7Layout.Printed>>();
                double top = 0, th = 0; // the top and height of a line being built
                foreach (var p in items)
                {
                    // A zero or missing height is treated as 10 units so every control has some
                    // height for line grouping.
                    double ph = p.Height > 0 ? p.Height : 10;
                    // A control starts a new line when its top is at or below the current line's
                    // top plus half the line's height. For example, with a line at top 0 and
                    // height 20, a control at top 8 joins it and one at 12 starts a new line.
                    // Keeping the smallest member height stops one tall control from absorbing the
                    // lines below it.
                    if (rows.Count == 0 || p.Top >= top + th / 2) { rows.Add(new List<V7Layout.Printed> { p }); top = p.Top; th = ph; }
                    else { rows[rows.Count - 1].Add(p); th = Math.Min(th, ph); }
                }
                var kind = BandKind(b.Type);
                // The heading drops the parenthesized explanation, so "detail (once for each
                // record)" becomes "detail".
                var paren = kind.IndexOf(" (", StringComparison.Ordinal);
                sb.AppendLine("### `" + Cell(b.Name) + "`: " + (paren > 0 ? kind.Substring(0, paren) : kind)
                    + (b.Parent == null ? "" : ", in `" + Cell(b.Parent) + "`") + (b.Hidden ? " (hidden: prints nothing)" : ""));
                sb.AppendLine();
                sb.AppendLine("| Line | Left | Top | Width | Prints | Control |");
                sb.AppendLine("|---|---|---|---|---|---|");
                for (int i = 0; i < rows.Count; i++)
                    foreach (var p in rows[i].OrderBy(x => x.Left))
                        sb.AppendLine("| " + (i + 1) + " | " + Math.Round(p.Left).ToString(Inv) + " | " + Math.Round(p.Top).ToString(Inv) + " | "
                            + Math.Round(p.Width).ToString(Inv) + " | " + Prints(l, p) + " | " + Cell(p.Control) + " |");
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Describes one control in priority order: page info first, then a bound Text field, then
        /// fixed text, a picture, a check box or script-set text. Its other bound properties and
        /// hidden or script notes are added after that.
        /// </summary>
        private static string Prints(V7Layout l, V7Layout.Printed p)
        {
            var bound = l.Bindings.Where(b => b[0] == p.Control).ToList();
            var text = bound.FirstOrDefault(b => b[1] == "Text");
            var totalFor = l.Summaries.FirstOrDefault(s => s[0] == p.Control);

            // Labels still holding the designer's placeholder text ("xrLabel4", as it was
            // dragged in, or the control's own name).
            bool placeholder = p.Text != null && (p.Text == p.Control || Regex.IsMatch(p.Text, @"^xr[A-Z]\w*\d+$"));

            var desc = new List<string>();
            if (p.PageInfo != null) desc.Add(PageInfoWords(p.PageInfo)
                + (p.PageInfoFormat == null ? "" : ", as \"" + Cell(p.PageInfoFormat) + "\""));
            else if (text != null)
            {
                // A summary's own format wins when it has one; otherwise the Text binding's format
                // is used.
                var format = totalFor != null && totalFor[3].Length > 0 ? totalFor[3] : text[3];
                desc.Add((p.Type == "XRCheckBox" ? "a check box labeled with " : "")
                    + (totalFor == null ? "" : Cell(totalFor[1]) + " over " + Cell(totalFor[2]) + " of ")
                    + "field `" + Cell(text[2]) + "`" + (format.Length == 0 ? "" : ", format " + Cell(format)));
            }
            else
            {
                var kind = p.Type == "XRPictureBox" ? "a picture" : p.Type == "XRCheckBox" ? "a check box" : null;
                if (p.Text != null && !placeholder) desc.Add((kind == null ? "" : kind + " labeled ") + "\"" + Cell(p.Text) + "\"");
                else if (kind != null) desc.Add(kind);
                else if (p.InScript) desc.Add("text set by a script");
                else if (p.Text != null) desc.Add("\"" + Cell(p.Text) + "\" (the designer's placeholder text)");
            }
            // Every binding other than Text, such as a visibility or color property, is listed
            // separately.
            foreach (var b in bound.Where(b => b[1] != "Text"))
                desc.Add(Cell(b[1]) + " from field `" + Cell(b[2]) + "`" + (b[3].Length == 0 ? "" : ", format " + Cell(b[3])));
            if (p.Hidden) desc.Add("hidden" + (p.InScript ? ": a script may show it" : ""));
            else if (p.InScript && !desc.Contains("text set by a script")) desc.Add("a script uses it");
            return string.Join("; ", desc);
        }

        private static string PageInfoWords(string kind)
        {
            // Both Roman kinds get the same wording; any unlisted kind is shown as stored.
            switch (kind)
            {
                case "NumberOfTotal": return "page number and page count";
                case "Number": return "page number";
                case "RomanHiNumber":
                case "RomanLowNumber": return "page number in Roman numerals";
                case "DateTime": return "date and time printed";
                case "UserName": return "the Windows user's name";
                case "None": return "nothing (page info None)";
                default: return "page info " + Cell(kind);
            }
        }

        private static string BandKind(string type)
        {
            // An unknown band type is shown by its stored name.
            switch (type)
            {
                case "DetailBand": return "detail (once for each record)";
                case "DetailReportBand": return "detail report (a list inside the report: its bands print for each record of its list)";
                case "GroupHeaderBand": return "group header (before each group)";
                case "GroupFooterBand": return "group footer (after each group)";
                case "ReportHeaderBand": return "report header (once at the start; inside a detail report, at the start of each time it prints)";
                case "ReportFooterBand": return "report footer (once at the end; inside a detail report, at the end of each time it prints)";
                case "PageHeaderBand": return "page header (top of each page)";
                case "PageFooterBand": return "page footer (bottom of each page)";
                case "TopMarginBand": return "top margin";
                case "BottomMarginBand": return "bottom margin";
                default: return Cell(type);
            }
        }

        /// <summary>
        /// Looks up a resource named after the data source. It returns null when ReportKey is empty
        /// or no resource exists, and the caller then writes placeholder text.
        /// </summary>
        private static string FieldList(string reportKey)
        {
            if (string.IsNullOrEmpty(reportKey)) return null;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AyaNovaMove.V7Fields." + reportKey + ".txt"))
            {
                if (stream == null) return null; // no field list for this data source: see the bindings in report.md instead
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The resource holds tab-separated lines of id, hash and name. Blank lines, lines starting
        /// with '#' and lines with fewer than three fields are skipped. The name comes from an id's
        /// first line, and each later line only adds a hash. A malformed id throws and ends the
        /// whole run.
        /// </summary>
        private static Dictionary<Guid, Stock> LoadStock()
        {
            var stock = new Dictionary<Guid, Stock>();
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AyaNovaMove.V7StockReports.txt"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    var f = line.Split('\t');
                    if (f.Length < 3) continue;
                    var id = new Guid(f[0]);
                    Stock s;
                    if (!stock.TryGetValue(id, out s)) stock[id] = s = new Stock { Name = f[2] };
                    s.Hashes.Add(f[1]);
                }
            }
            return stock;
        }

        /// <summary>
        /// Builds an id-to-name map; a repeated id keeps the last name read. Any error stops the
        /// loop and keeps whatever was already read, possibly nothing.
        /// </summary>
        private static Dictionary<Guid, string> Names(GARRATODatabase db, string sql)
        {
            var d = new Dictionary<Guid, string>();
            try
            {
                foreach (DataRow row in db.ExecuteDataSet(CommandType.Text, sql).Tables[0].Rows)
                    d[ToGuid(row[0])] = Convert.ToString(row[1]);
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Accepts a Guid, a 16-byte array or its text form. Any other text, including an empty or
        /// DBNull cell, throws, and Read records that row as unreadable.
        /// </summary>
        private static Guid ToGuid(object o)
        {
            if (o is Guid) return (Guid)o;
            var bytes = o as byte[];
            if (bytes != null && bytes.Length == 16) return new Guid(bytes);
            return new Guid(Convert.ToString(o).Trim());
        }

        /// <summary>
        /// Lowercase hex, 64 characters, compared against the hashes in the stock table.
        /// </summary>
        private static string Sha256(byte[] b)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        // A report's name as a file or folder name.
        internal static string SafeName(string name)
        {
            // Invalid file-name characters and control characters become '-', runs of whitespace
            // collapse to one space, and the length is capped at 60. Trailing dots and spaces are
            // removed, and an empty result becomes "report". For example, "Invoice: A/B  copy."
            // becomes "Invoice- A-B copy".
            var sb = new StringBuilder();
            var invalid = Path.GetInvalidFileNameChars();
            foreach (var ch in name ?? "")
                sb.Append(Array.IndexOf(invalid, ch) >= 0 || char.IsControl(ch) ? '-' : ch);
            var s = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            if (s.Length > 60) s = s.Substring(0, 60).Trim();
            s = s.TrimEnd('.', ' ');
            return s.Length == 0 ? "report" : s;
        }

        /// <summary>
        /// Adds the name to used and tries " (2)", " (3)" and so on until one is free. For example,
        /// a second "Logo.png" becomes "Logo (2).png".
        /// </summary>
        private static string Unique(HashSet<string> used, string name, string extension)
        {
            var candidate = name + extension;
            for (int i = 2; !used.Add(candidate); i++) candidate = name + " (" + i + ")" + extension;
            return candidate;
        }

        /// <summary>
        /// CR and LF each become a space, so a value cannot break a Markdown heading or bullet.
        /// </summary>
        private static string OneLine(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }
        /// <summary>
        /// Pipes are escaped so a value cannot add a column to a Markdown table row.
        /// </summary>
        private static string Cell(string s) { return OneLine(s).Replace("|", "\\|"); }
        /// <summary>
        /// Trailing line breaks are ignored, so "a\nb\n" counts as 2 lines; null or empty counts as
        /// 0.
        /// </summary>
        private static int Lines(string s) { return string.IsNullOrEmpty(s) ? 0 : s.TrimEnd('\r', '\n').Split('\n').Length; }
        /// <summary>
        /// Only exactly 1 takes the singular, so 0 gives "0 reports".
        /// </summary>
        private static string Plural(int n, string one, string many) { return n + " " + (n == 1 ? one : many); }
        /// <summary>
        /// Follows InnerException to the end so messages show the root cause instead of a
        /// wrapper's.
        /// </summary>
        private static Exception Innermost(Exception ex) { while (ex.InnerException != null) ex = ex.InnerException; return ex; }
        /// <summary>
        /// Used so that numbers in the Markdown always print with a dot, whatever the machine's
        /// culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
