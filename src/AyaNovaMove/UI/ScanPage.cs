/*
 * Makes a working copy of the AyaNova 7 database, scans it, and shows what it holds as a step of
 * the move wizard. Start runs WorkingCopy.Make and Scan.Run together on the engine thread and
 * throws the copy away if the scan fails. It stores both results on the shared MoveState, and Show
 * posts the progress text back to the UI thread. Fill then builds the records box, the option
 * ticks and the reports line from the scan. ShowFiles rebuilds the files box and the warnings each
 * time the linked-files or web-links option changes. Next does nothing until a scan is held.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AyaNova.PlugIn.V8;

namespace AyaNovaMove.UI
{
    /// <summary>
    /// The step rail index is 1, so this page is the second entry, "What's in it".
    /// </summary>
    internal class ScanPage : StepPage
    {
        /// <summary>
        /// Kinds listed in the records box, in this order. Each is matched exactly against a
        /// Scan.Records label, and a kind the scan doesn't report is left out rather than shown as
        /// zero.
        /// </summary>
        static readonly string[] Shown = { "Clients", "Units", "Parts", "Service work orders",
            "Quotes", "Users" };

        readonly Notice _status;
        readonly ProgressBar _bar;
        readonly Button _retry;
        readonly Label _when;
        readonly TwoColumns _boxes;
        readonly TableLayoutPanel _records;
        readonly TableLayoutPanel _files;
        readonly Notice _attention;
        readonly LinkLabel _seeReport;
        readonly Label _reports;
        readonly LinkLabel _reportsFolder;
        readonly CheckBox _linkedFiles;
        readonly CheckBox _webLinks;
        readonly CheckBox _partsTogether;
        readonly Button _save;
        readonly Button _print;

        /// <summary>
        /// True while the copy and scan run. Entered checks it so a second run can't start, and
        /// Show drops progress text that arrives once it is false.
        /// </summary>
        bool _working;
        /// <summary>
        /// Plain-text scan report used by Save, Print and ShowReport. It is null until a scan
        /// succeeds, and those buttons stay disabled until then.
        /// </summary>
        string _report;

        public ScanPage()
        {
            StepIndex = 1;
            AddHeading("What's in your AyaNova 7");

            _status = AddNotice();
            _bar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Height = 6,
                Margin = new Padding(0, 0, 0, 14)
            };
            Body.Controls.Add(_bar);
            _retry = MakeButton("Try again");
            _retry.Click += (s, e) => Start();
            // The "natural" tag on the row stops FitWidths from stretching it to the page width.
            AddRow(_retry).Tag = "natural";
            // The retry row stays hidden until a copy or scan fails.
            _retry.Parent.Visible = false;

            _when = AddText("", true, true);

            _boxes = new TwoColumns { Margin = new Padding(0, 0, 0, 14) };
            _records = Box(2);
            _files = Box(1);
            _boxes.Controls.Add(_records);
            _boxes.Controls.Add(_files);
            Body.Controls.Add(_boxes);

            _attention = AddNotice();

            _seeReport = new LinkLabel
            {
                Text = "See the lists in the full report",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 14),
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.AccentDark
            };
            _seeReport.LinkClicked += (s, e) => ShowReport();
            Body.Controls.Add(_seeReport);
            _seeReport.Tag = "natural";

            _reports = AddText("", small: false);
            _reports.Margin = new Padding(0, 0, 0, 4);
            _reportsFolder = new LinkLabel
            {
                Text = "Open the reports folder",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 14),
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.AccentDark,
                Tag = "natural"
            };
            _reportsFolder.LinkClicked += (s, e) =>
            {
                // Works with no scan or no reports yet. If Explorer can't be started, the error is
                // swallowed and nothing is shown.
                string folder = Window.State.Scan == null || Window.State.Scan.Reports == null
                    ? null : Window.State.Scan.Reports.Folder;
                if (folder != null)
                    try { System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); }
                    catch { }
            };
            Body.Controls.Add(_reportsFolder);

            _linkedFiles = AddTick();
            _linkedFiles.CheckedChanged += (s, e) =>
            {
                // The state is updated before ShowFiles runs, because ShowFiles reads the option
                // from Window.State and not from the tick.
                Window.State.LinkedFiles = _linkedFiles.Checked;
                ShowFiles();
            };
            _webLinks = AddTick();
            _webLinks.CheckedChanged += (s, e) =>
            {
                Window.State.WebLinks = _webLinks.Checked;
                ShowFiles();
            };
            _partsTogether = AddTick();
            // The part-name option is only stored; nothing on this page changes with it.
            _partsTogether.CheckedChanged += (s, e) =>
                Window.State.PartNumberCombined = _partsTogether.Checked;

            _save = MakeButton("Save report...");
            _save.Click += (s, e) => ReportWindow.Save(this, _report, "AyaNova move scan.txt");
            _print = MakeButton("Print...");
            _print.Click += (s, e) => ReportWindow.Print(this, "AyaNova move scan", _report);
            FooterButtons.Add(_save);
            FooterButtons.Add(_print);

            // The order in which Body's children are displayed. KeepOrder places them from index
            // 1, so the heading added first stays at index 0.
            Order = new Control[] { _status, _bar, _retry.Parent, _when, _boxes, _attention,
                _seeReport, _reports, _reportsFolder, _linkedFiles, _webLinks,
                _partsTogether };
            KeepOrder();
            // Results and both footer buttons stay hidden or disabled, and Next and Back are off,
            // until Start has run.
            ShowResults(false);
            SetButtons("Next", false, false);
        }

        /// <summary>
        /// A bordered grid for one box. With two columns, the first takes the remaining width and
        /// the second sizes to fit the right-aligned counts.
        /// </summary>
        static TableLayoutPanel Box(int columns)
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                ColumnCount = columns,
                Padding = new Padding(14, 12, 14, 10),
                BackColor = Theme.Window
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            if (columns == 2) grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.Paint += (s, e) =>
            {
                // The border rectangle uses Width - 1 and Height - 1 so its right and bottom edges
                // fall inside the control.
                using (Pen pen = new Pen(Theme.Line))
                    e.Graphics.DrawRectangle(pen, 0, 0, grid.Width - 1, grid.Height - 1);
            };
            return grid;
        }

        /// <summary>
        /// UseMnemonic is off, so an "&amp;" in a record label shows as itself. Right-aligned lines
        /// anchor only to the top right.
        /// </summary>
        static Label Line(string text, bool bold = false, bool right = false)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = bold ? Theme.Bold : Theme.Body,
                Anchor = right ? (AnchorStyles.Top | AnchorStyles.Right) : (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right),
                TextAlign = right ? ContentAlignment.TopRight : ContentAlignment.TopLeft,
                Margin = new Padding(0, 1, 0, 3),
                UseMnemonic = false
            };
        }

        /// <summary>
        /// Even when show is true, the attention notice, links, reports text and ticks stay hidden.
        /// Fill and ShowFiles decide those from the scan.
        /// </summary>
        void ShowResults(bool show)
        {
            _when.Visible = show;
            _boxes.Visible = show;
            _attention.Visible = false;
            _seeReport.Visible = false;
            _reports.Visible = false;
            _reportsFolder.Visible = false;
            _linkedFiles.Visible = false;
            _webLinks.Visible = false;
            _partsTogether.Visible = false;
            _save.Enabled = show;
            _print.Enabled = show;
        }

        /// <summary>
        /// Runs only when the state holds no working copy and nothing is running, so a copy already
        /// made is kept.
        /// </summary>
        public override void Entered()
        {
            if (Window.State.Copy == null && !_working)
                Start();
        }

        /// <summary>
        /// The state and config are read on the UI thread before the await. The engine-thread
        /// lambda uses only these locals and progress.
        /// </summary>
        async void Start()
        {
            _working = true;
            ShowResults(false);
            _retry.Parent.Visible = false;
            _bar.Visible = true;
            _status.Set(NoticeKind.Plain, "Making a working copy of your AyaNova 7 database",
                "Starting...");
            SetButtons(NextText, false, false);

            MoveState state = Window.State;
            V7Config config = state.Config;
            // Progress calls arrive on the engine thread; Show posts them to the UI thread.
            Action<string> progress = s => Show(s);
            try
            {
                Tuple<WorkingCopy, Scan> made = await EngineThread.Instance.Run(() =>
                {
                    WorkingCopy copy = WorkingCopy.Make(config, progress);
                    try
                    {
                        progress("Looking at what's in it...");
                        Scan scan = Scan.Run(copy.Settings, copy.CopyFile, copy.WorkFolder, progress);
                        return Tuple.Create(copy, scan);
                    }
                    catch
                    {
                        // If the scan throws after the copy was made, the copy is discarded before
                        // rethrowing. If Make itself throws, there is no copy to discard.
                        copy.Discard(progress);
                        throw;
                    }
                });
                // The state gets the copy and the scan only when both succeeded.
                state.Copy = made.Item1;
                state.Scan = made.Item2;
            }
            catch (Exception ex)
            {
                _working = false;
                // The page may have been closed during the await. Returning here keeps disposed
                // controls from being touched. Back is enabled below so the user can leave, and
                // the retry row is shown.
                if (IsDisposed) return;
                _bar.Visible = false;
                _status.Set(NoticeKind.Warning, "The copy couldn't be made",
                    PlainMessage(ex));
                _retry.Parent.Visible = true;
                SetButtons(NextText, false, true);
                return;
            }

            _working = false;
            if (IsDisposed) return;
            // Unknown is passed as the target kind because the destination is chosen on WherePage,
            // which follows this step.
            _report = state.Scan.ToText(config, TargetKind.Unknown);
            try
            {
                // A copy of the report goes into the working folder. A failure to write it is
                // ignored, and the results are still shown.
                File.WriteAllText(Path.Combine(state.Copy.WorkFolder, "AyaNova move scan.txt"), _report, Encoding.UTF8);
            }
            catch { }
            _bar.Visible = false;
            _status.Visible = false;
            Fill(state);
            SetButtons(NextText, true, true);
        }

        /// <summary>
        /// Called on the engine thread. BeginInvoke needs a window handle, so the method returns
        /// without one. Progress lines starting "Database schema level" are not shown.
        /// </summary>
        void Show(string text)
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (text.StartsWith("Database schema level")) return;
            BeginInvoke(new Action(() =>
            {
                // Checked again on the UI thread so a late progress line can't overwrite the
                // warning or results shown after the run ended.
                if (_working)
                    _status.Set(NoticeKind.Plain, "Making a working copy of your AyaNova 7 database",
                        text);
            }));
        }

        /// <summary>
        /// The first MoveException anywhere in the chain supplies the message. Failing that, the
        /// innermost exception does. For example, an outer error wrapping an IOException with no
        /// MoveException gives the IOException's message.
        /// </summary>
        static string PlainMessage(Exception ex)
        {
            Exception e;
            for (e = ex; e != null; e = e.InnerException)
                if (e is MoveException) return e.Message;
            // An empty loop body: it only walks to the innermost exception.
            for (e = ex; e.InnerException != null; e = e.InnerException) { }
            return e.Message;
        }

        void Fill(MoveState state)
        {
            Scan scan = state.Scan;
            // Local time, shown as day, abbreviated month, year and 24-hour time.
            _when.Text = "Copied and checked " + DateTime.Now.ToString("d MMM yyyy, HH:mm") + ".";

            _records.SuspendLayout();
            _records.Controls.Clear();
            _records.Controls.Add(Line("Records", bold: true), 0, 0);
            // The "Records" heading in row 0 spans both columns.
            _records.SetColumnSpan(_records.GetControlFromPosition(0, 0), 2);
            int row = 1;
            foreach (string kind in Shown)
            {
                Scan.Count count = scan.Records.FirstOrDefault(r => r.Label == kind);
                if (count == null) continue;
                _records.Controls.Add(Line(kind), 0, row);
                _records.Controls.Add(Line(count.Value.ToString("N0"), right: true), 1, row);
                row++;
            }
            // Counts every kind with a value above zero, not only the listed ones. For example, 40
            // kinds with 12 non-zero gives "All 12 kinds".
            int nonZero = scan.Records.Count(r => r.Value > 0);
            LinkLabel more = new LinkLabel
            {
                Text = "All " + nonZero + " kinds",
                AutoSize = true,
                LinkColor = Theme.Accent,
                Margin = new Padding(0, 4, 0, 0)
            };
            more.LinkClicked += (s, e) => ShowReport();
            _records.Controls.Add(more, 0, row);
            _records.ResumeLayout();
            // Lays out the two-column container again so it takes the new box heights.
            _boxes.PerformLayout();

            long filesFound = scan.AssignedDocFilesFound;
            long filesMissing = scan.AssignedDocsMissing.Count;
            // Web and folder links are offered as one option; " and folders" is added to its text
            // only when folder links exist.
            long webItems = scan.AssignedDocWebLinks + scan.AssignedDocFolderLinks;
            _linkedFiles.Text = "Copy the linked files into AyaNova 8: "
                + filesFound.ToString("N0") + " found from this computer ("
                + Scan.Size(scan.AssignedDocFileBytes) + ")" + (filesMissing > 0
                    ? "; the " + filesMissing.ToString("N0")
                      + " not found get a note on their record saying so" : "");
            // Shown when any linked file was either found or missing. For example, 0 found and 3
            // missing still shows the tick, with the note clause.
            _linkedFiles.Visible = filesFound + filesMissing > 0;
            _linkedFiles.Checked = state.LinkedFiles;

            _webLinks.Text = "Keep the linked web addresses"
                + (scan.AssignedDocFolderLinks > 0 ? " and folders" : "")
                + " (" + webItems.ToString("N0") + ") as a note on their record";
            _webLinks.Visible = webItems > 0;
            _webLinks.Checked = state.WebLinks;

            Scan.Count parts = scan.Records.FirstOrDefault(r => r.Label == "Parts");
            _partsTogether.Text = "Put each part's number and name together as its AyaNova 8 part"
                + " name, for example \"ABC-123 Widget\" (recommended). Not ticked: the part"
                + " number alone is the name, and the part name goes in its description.";
            // Shown only when the scan reports a "Parts" kind with at least one record.
            _partsTogether.Visible = parts != null && parts.Value > 0;
            _partsTogether.Checked = state.PartNumberCombined;

            V7Reports reports = scan.Reports;
            // The reports line appears if the scan recorded either a failure or a folder. The
            // folder link appears only when a folder exists.
            bool anyReport = reports != null && (reports.Failure != null || reports.Folder != null);
            if (anyReport)
            {
                // The sentence about saved report files is added only when at least one report was
                // written.
                _reports.Text = "Reports: " + reports.SummaryLine(false)
                    + (reports.Written.Count == 0 ? ""
                        : " AyaNova 8 reports are made differently, so these aren't moved:"
                          + " each one is saved as files in the working folder, as a starting"
                          + " point for an AyaNova 8 report.");
            }
            _reports.Visible = anyReport;
            _reportsFolder.Visible = anyReport && reports.Folder != null;

            ShowFiles();
            _boxes.Visible = true;
            _when.Visible = true;
            _save.Enabled = true;
            _print.Enabled = true;
            KeepOrder();
            // KeepOrder runs now, and once more after the messages already queued on the UI thread
            // have been handled.
            BeginInvoke(new Action(KeepOrder));
        }

        // Rewritten when a file option is changed, as well as once a scan is in hand.
        void ShowFiles()
        {
            Scan scan = Window.State.Scan;
            // Nothing to show before a scan, including when a tick changes early.
            if (scan == null) return;
            bool linked = Window.State.LinkedFiles;
            _files.SuspendLayout();
            _files.Controls.Clear();
            // A one-column box: each Add places the control in the next row.
            _files.Controls.Add(Line("Files", bold: true));
            _files.Controls.Add(Line("Wiki files: " + scan.WikiFiles.ToString("N0") + ", "
                + Scan.Size(scan.WikiFileBytes) + " (kept in the AyaNova database)"));
            if (scan.AssignedDocs > 0)
            {
                string text = "Linked documents: " + Count(scan.AssignedDocs, "link", "links")
                    + ". " + (scan.AssignedDocFilesFound == 0
                        ? "None of their files found from this computer"
                        : Count(scan.AssignedDocFilesFound, "file", "files")
                          + " found from this computer ("
                          + Scan.Size(scan.AssignedDocFileBytes) + ")");
                if (scan.AssignedDocWebLinks > 0)
                    text += ", " + Count(scan.AssignedDocWebLinks, "web address", "web addresses");
                if (scan.AssignedDocFolderLinks > 0)
                    text += ", " + Count(scan.AssignedDocFolderLinks, "folder", "folders");
                _files.Controls.Add(Line(text + "."));
            }
            // Wiki bytes always count; linked-file bytes count only when that option is ticked.
            // For example, 2 MB of wiki files and 5 MB of linked files with the tick off gives 2
            // MB.
            long toMove = scan.WikiFileBytes + (linked ? scan.AssignedDocFileBytes : 0);
            _files.Controls.Add(Line("To move: " + Scan.Size(toMove), bold: true));
            _files.Controls.Add(Line("Hosted by us: " + Scan.HostedFit(toMove)
                + " Your own server: only its disk space."));
            _files.ResumeLayout();
            _boxes.PerformLayout();

            List<string> remarks = new List<string>();
            // The missing-file warning applies only when linked files are being copied.
            if (linked && scan.AssignedDocsMissing.Count > 0)
                remarks.Add(scan.AssignedDocsMissing.Count.ToString("N0")
                    + " linked files weren't found from this computer (a drive letter or share"
                    + " may be missing here). They get a note on their record instead of the"
                    + " file.");
            // Oversized wiki files always count; oversized linked files count only when ticked.
            // For example, 1 wiki and 3 linked with the tick off gives 1.
            int big = scan.WikiFilesTooLarge.Count + (linked ? scan.AssignedDocsTooLarge.Count : 0);
            if (big > 0)
                remarks.Add(big.ToString("N0") + " files are larger than "
                    + Scan.Size(V8.HostedFileLimit)
                    + ", the most a hosted AyaNova server accepts in one file.");
            if (remarks.Count > 0)
                _attention.Set(NoticeKind.Warning, null, remarks.ToArray());
            else
                _attention.Visible = false;
            // The report link appears only alongside a warning.
            _seeReport.Visible = remarks.Count > 0;
        }

        /// <summary>
        /// Formats a count with group separators and picks singular or plural. In an English
        /// culture, Count(1, "link", "links") gives "1 link" and Count(1200, ...) gives "1,200
        /// links".
        /// </summary>
        static string Count(long n, string one, string many)
        {
            return n.ToString("N0") + " " + (n == 1 ? one : many);
        }

        void ShowReport()
        {
            // A modal window showing _report, disposed when it closes.
            using (ReportWindow window = new ReportWindow("What's in your AyaNova 7", _report,
                "AyaNova move scan.txt"))
                window.ShowDialog(this);
        }

        public override void NextPressed()
        {
            // Ignored until a scan is held, even if the Next button is somehow pressed.
            if (Window.State.Scan == null) return;
            Window.ShowPage(new WherePage(), true);
        }
    }
}
