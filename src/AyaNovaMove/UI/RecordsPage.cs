using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using V8Engine = AyaNova.PlugIn.V8.V8;

namespace AyaNovaMove.UI
{
    /// <summary>
    /// The move itself, done live on screen: one line for what is going on right now, what is
    /// left of the list, and boxes that tick up as each kind of record is moved.
    /// </summary>
    class RecordsPage : StepPage
    {
        readonly Label _to;
        readonly Label _what;
        readonly Label _timeLeft;
        readonly Label _notMoved;
        readonly ProgressBar _bar;
        readonly TableLayoutPanel _headline;
        readonly TableLayoutPanel _kinds;
        readonly Label[] _rowState;
        readonly Notice _status;
        readonly Notice _leaveOpen;
        readonly Notice _result;
        readonly LinkLabel _seeReport;
        readonly Button _stop;
        readonly Timer _timer;

        // What is to be made from AyaNova 7, in total: the number found on disk for each kind, and
        // the lines that go with work orders. Shown as "372 of 1,208" while moving that kind, so
        // the boxes read that way instead of meaning nothing.
        static readonly Dictionary<string, string> Counted = new Dictionary<string, string>
        {
            { "Client", "Clients" }, { "Head office", "Head offices" }, { "Vendor", "Vendors" },
            { "Contract", "Contracts" }, { "Project", "Projects" }, { "Unit", "Units" },
            { "Unit model", "Unit models" }, { "Loan item", "Loan items" }, { "Part", "Parts" },
            { "Purchase order", "Purchase orders" }, { "Inventory adjustment", "Inventory adjustments" },
            { "Work order", "Service work orders" }, { "Quote", "Quotes" },
            { "Preventive maintenance", "Preventive maintenance" }, { "Service request", "Service requests" },
            { "Schedule marker", "Schedule markers" }, { "Memo", "Memos" }, { "Rate", "Rates" },
            { "Tax code", "Tax codes" }
        };
        // (display names for kinds that show a count alone)
        static readonly Dictionary<string, string> Named = new Dictionary<string, string>
        {
            { "User", "Users" }, { "Customer user", "Customer users" }, { "Unit meter reading", "Unit meter readings" },
            { "Part warehouse", "Part warehouses" }, { "Part assembly", "Part assemblies" },
            { "Part serial", "Part serial numbers" }, { "Task group", "Task groups" },
            { "Work order status", "Work order statuses" }, { "Work order item priority", "Work order item priorities" },
            { "User history", "User history" }, { "Unit link", "Unit links" }
        };
        // The boxes for the work: each box shows the kinds of record counted under it.
        static readonly Tuple<string, string[]>[] Rows = new[]
        {
            Tuple.Create("Users", new[] { "User" }),
            Tuple.Create("Service work orders", new[] { "Work order" }),
            Tuple.Create("Clients", new[] { "Client" }),
            Tuple.Create("Quotes", new[] { "Quote" }),
            Tuple.Create("Units", new[] { "Unit" }),
            Tuple.Create("Preventive maintenance", new[] { "Preventive maintenance" }),
            Tuple.Create("Parts", new[] { "Part" }),
            Tuple.Create("Schedule markers, memos...", new[] { "Schedule marker", "Memo", "Service request" })
        };

        readonly Dictionary<string, long> _totals = new Dictionary<string, long>();
        long _total;
        long _lineTotal;
        V8Engine _export;
        DateTime _started;
        Stopwatch _sinceFirstRecord;
        bool _running;
        bool _stopAsked;
        bool _stopPressed;

        public RecordsPage()
        {
            StepIndex = 3;
            AddHeading("Moving your records");
            _to = AddText("", false, false);
            _status = AddNotice();

            // What is happening now on the left, the time to go on the right: a count alone
            // says nothing, "377,170 of 567,457" does.
            _headline = new TableLayoutPanel
                { ColumnCount = 2, Height = 24, Margin = new Padding(0, 0, 0, 4), BackColor = Theme.Window };
            _headline.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _headline.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _what = new Label { AutoSize = true, Font = Theme.Bold, Margin = new Padding(0), UseMnemonic = false };
            _timeLeft = new Label
                { AutoSize = true, Font = Theme.Bold, Anchor = AnchorStyles.Right, Margin = new Padding(0), UseMnemonic = false };
            _headline.Controls.Add(_what, 0, 0);
            _headline.Controls.Add(_timeLeft, 1, 0);
            Body.Controls.Add(_headline);
            _bar = new ProgressBar
            {
                Style = ProgressBarStyle.Continuous, Maximum = 1000, Height = 8,
                Margin = new Padding(0, 4, 0, 14)
            };
            Body.Controls.Add(_bar);

            // The kinds: each where it is always found, with a count when there are some and a
            // state against it once it is done, so what is still to come reads plainly.
            _kinds = new TableLayoutPanel { ColumnCount = 5, Height = 88, Margin = new Padding(0, 0, 0, 10), BackColor = Theme.Window };
            _kinds.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _kinds.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _kinds.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24));
            _kinds.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _kinds.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 4; i++) _kinds.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            _rowState = new Label[Rows.Length];
            for (int i = 0; i < Rows.Length; i++)
            {
                int col = (i % 2) * 3;
                int row = i / 2;
                _kinds.Controls.Add(new Label
                    { Text = Rows[i].Item1, AutoSize = true, Font = Theme.Small, Margin = new Padding(0, 2, 8, 2), UseMnemonic = false }, col, row);
                _rowState[i] = new Label
                    { AutoSize = true, Font = Theme.Small, Anchor = AnchorStyles.Right, Margin = new Padding(0, 2, 0, 2), UseMnemonic = false };
                _kinds.Controls.Add(_rowState[i], col + 1, row);
            }
            Body.Controls.Add(_kinds);

            _notMoved = AddText("", true, true);
            _result = AddNotice();
            // The list of what wasn't moved, in full: it is what says what to fix in AyaNova 7 and
            // re-run the move.
            _seeReport = new LinkLabel
            {
                Text = "See what wasn't moved, and what to fix in AyaNova 7", AutoSize = true,
                Margin = new Padding(0, 0, 0, 14),
                LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark, Tag = "natural", Visible = false
            };
            _seeReport.LinkClicked += (s, e) => ShowReport();
            Body.Controls.Add(_seeReport);
            _leaveOpen = AddNotice();
            _leaveOpen.Set(NoticeKind.Plain, null,
                "Leave this window open until the records are done. The computer is kept awake "
                + "meanwhile. Changes made in AyaNova 7 from now on won't be moved.");

            _stop = MakeButton("Stop...", false);
            _stop.Click += (s, e) => AskStop();
            FooterButtons.Add(_stop);
            Order = new Control[] { _to, _status, _headline, _bar, _kinds, _notMoved, _result, _seeReport, _leaveOpen };
            KeepOrder();

            _timer = new Timer { Interval = 500 };
            _timer.Tick += (s, e) => ShowProgress();
            SetButtons("", false, false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        public override void Entered()
        {
            // Once the move is on or has run, coming here again doesn't start it again.
            if (_running || _export != null) { SetButtons(NextText, NextEnabled, BackEnabled); return; }
            Start();
        }

        async void Start()
        {
            MoveState state = Window.State;
            Scan scan = state.Scan;
            _totals.Clear();
            foreach (KeyValuePair<string, string> kv in Counted)
            {
                // Scan records are matched on their label, which is the plural display name, so a
                // kind the scan didn't count gets no total and its box shows nothing until records
                // arrive.
                Scan.Count c = scan == null ? null : scan.Records.FirstOrDefault(x => x.Label == kv.Value);
                if (c != null) _totals[kv.Key] = c.Value;
            }
            _lineTotal = scan == null ? 0 : scan.WorkOrderItems + scan.WorkOrderLines;
            // The grand total that the bar and the time left are judged against: every counted
            // kind plus work order items and lines.
            _total = _totals.Values.Sum() + _lineTotal;
            _started = DateTime.Now;
            _sinceFirstRecord = null;
            _running = true;
            _to.Text = "To " + state.SignIn.Host + ". Started " + _started.ToString("HH:mm") + ".";
            _status.Set(NoticeKind.Plain, null, "Getting AyaNova 8 ready: erasing what's in it now...");
            _result.Visible = false;
            _seeReport.Visible = false;
            _stop.Enabled = true;
            SetButtons("", false, false);
            KeepAwake.On();
            _timer.Start();
            ShowProgress();
            Tidy();

            string server = state.SignIn.Server;
            WorkingCopy working = state.Copy;
            bool linkedFiles = state.LinkedFiles;
            bool webLinks = state.WebLinks;
            bool partsCombined = state.PartNumberCombined;
            TargetKind target = state.Target;
            V7Reports reports = scan == null ? null : scan.Reports;
            Exception problem = null;
            Tuple<V8Engine, AyaNova.PlugIn.V8.FileQueueStore, MoveReport> result = null;
            try
            {
                result = await EngineThread.Instance.Run(delegate
                {
                    AyaNova.PlugIn.V8.FileQueueStore files;
                    V8Engine export = MoveToV8.MoveRecords(server, working, linkedFiles, webLinks,
                        partsCombined, target, value => _export = value, out files);
                    MoveReport rep = MoveReport.Write(export, working.WorkFolder, target,
                        working.Session.SchemaAtStart, working.Session.SchemaNow, false, reports);
                    return Tuple.Create(export, files, rep);
                });
            }
            catch (Exception ex) { problem = ex; }
            finally
            {
                // Cleared in finally so the timer stops and the computer may sleep again whether
                // the move returned or threw.
                _running = false;
                _timer.Stop();
                KeepAwake.Off();
            }

            // The wizard may have been closed while this ran; the state outlived it, the
            // controls don't.
            if (IsDisposed) return;

            // One last ShowProgress with _running false clears the headline and time left, and can
            // fill the bar.
            _stop.Enabled = false;
            ShowProgress();
            if (result != null)
            {
                state.Export = result.Item1;
                state.Store = result.Item2;
                state.Report = result.Item3;
                state.RecordsTook = DateTime.Now - _started;
                // A copy is kept only when the engine returned a file queue store.
                state.KeepCopy = result.Item2 != null;
            }
            Finished(result, problem);
        }

        void Finished(Tuple<V8Engine, AyaNova.PlugIn.V8.FileQueueStore, MoveReport> result, Exception problem)
        {
            _status.Visible = false;
            _leaveOpen.Visible = false;
            _headline.Visible = false;
            _stop.Visible = false;
            // A move can fail two ways: it throws, or it returns with the failure recorded on the
            // export. A thrown exception takes precedence.
            Exception failure = problem ?? (result == null ? null : result.Item1.Failure);
            int missed = result == null ? 0 : result.Item3.NotMovedCount;
            if (failure != null)
            {
                // A stop the user asked for gives no reason line. A thrown problem shows its own
                // message, and a recorded failure goes through SafeReason.
                string reason = _stopPressed && problem == null
                    ? null
                    : (problem != null ? Plain(problem) : V8Engine.SafeReason(failure));
                _result.Set(NoticeKind.Warning,
                    _stopPressed
                        ? "Stopped before the records were all moved"
                        : "The move stopped before the records were all moved",
                    reason,
                    "What's in AyaNova 8 now is incomplete. Moving again starts over: AyaNova 8 is erased again first. Go Back to move again.");
                // The report exists once the engine returned; a move that threw leaves nothing
                // to read.
                _seeReport.Text = "See the report";
                _seeReport.Visible = result != null;
                // Only Back is enabled, since a stopped or failed move leaves AyaNova 8 incomplete
                // and moving again starts over.
                SetButtons("", false, true);   // going back to start over
            }
            else
            {
                string took = Took(DateTime.Now - _started);
                _result.Set(NoticeKind.Ok, "Your records are in AyaNova 8",
                    "Moved in " + took + ". "
                    + (missed == 0 ? "Everything was moved." : (missed.ToString("N0")
                        + (missed == 1 ? " record or line" : " records or lines") + " couldn't be moved."))
                    );
                _seeReport.Visible = missed > 0;
                SetButtons("Next", true, false);
                // A clean move carries on to the checks by itself.
                BeginInvoke((Action)(() => { if (!IsDisposed && Window != null) Window.ShowPage(new CheckPage(), true); }));
            }
            _notMoved.Visible = false;
            Tidy();
        }

        /// <summary>Updates the headline, the bar, the time left and the boxes for each kind
        /// from the export's counts.</summary>
        void ShowProgress()
        {
            var counts = AyaNova.PlugIn.V8.ProgressForm.Counts;
            string current = _running ? AyaNova.PlugIn.V8.ProgressForm.CurrentKind : null;
            // The rate is judged from the first record on: the export has to read AyaNova 7's
            // files before that, which would understate how fast the rest of it goes.
            if (current != null && _sinceFirstRecord == null)
            {
                _sinceFirstRecord = Stopwatch.StartNew();
                _status.Visible = false;
                Tidy();
            }
            // Out of the whole: each counted kind capped at its total on disk, and the item and
            // line counts capped at the line total.
            long made = 0;
            foreach (KeyValuePair<string, long> t in _totals)
            {
                int count;
                if (counts.TryGetValue(t.Key, out count)) made += Math.Min(count, t.Value);
            }
            // Item and line counts are summed across every kind, other than the counted ones above,
            // whose name ends in " item" or " line", then capped together at the line total,
            // because the scan gives only those two figures for work orders.
            long lineMade = counts.Where(c => !Counted.ContainsKey(c.Key) && (c.Key.EndsWith(" item") || c.Key.EndsWith(" line")))
                .Sum(c => (long)c.Value);
            made += Math.Min(lineMade, _lineTotal);

            // Tenths of a percent: the bar runs 0 to 1000, so 377,170 made of 567,457 shows as
            // 664. The product is taken in long before dividing, and the result is capped in case
            // a count runs past its total.
            _bar.Value = _total == 0 ? 0 : (int)Math.Min(1000, made * 1000 / _total);
            // A move that ended without failure shows a full bar, even where counts fell short of
            // the totals taken from the scan.
            if (!_running && _export != null && _export.Failure == null) _bar.Value = 1000;
            if (current != null)
            {
                int count;
                counts.TryGetValue(current, out count);
                string counted;
                long counting;
                // "N of M" is shown only while the count hasn't passed the total on disk. Past it,
                // or for a kind with no total, the count is shown alone, so the line never reads
                // "1,300 of 1,208".
                if (Counted.TryGetValue(current, out counted) && _totals.TryGetValue(current, out counting)
                    && count <= counting)
                    _what.Text = counted + ": " + count.ToString("N0") + " of " + counting.ToString("N0");
                else
                {
                    string name;
                    // The display name comes from Named first, then Counted. A kind in neither is
                    // shown under its own name.
                    _what.Text = (Named.TryGetValue(current, out name) || Counted.TryGetValue(current, out name) ? name : current)
                        + ": " + count.ToString("N0");
                }
            }
            else
                _what.Text = _running ? "Getting ready" : "";
            _timeLeft.Text = _running ? TimeLeft(made) : "";
            for (int i = 0; i < Rows.Length; i++)
            {
                string[] kinds = Rows[i].Item2;
                int sum = 0;
                bool any = false;
                foreach (string k in kinds)
                {
                    int count;
                    if (counts.TryGetValue(k, out count)) { sum += count; any = true; }
                }
                // A box is "moving" while any of its kinds is the current one. Once records have
                // been seen it shows the sum done, and until then it shows the total on disk, or
                // nothing when none of its kinds was counted.
                if (_running && current != null && kinds.Contains(current))
                {
                    _rowState[i].Text = "moving";
                    _rowState[i].ForeColor = Theme.AccentDark;
                }
                else if (any)
                {
                    _rowState[i].Text = sum.ToString("N0") + " done";
                    _rowState[i].ForeColor = Theme.OkText;
                }
                else
                {
                    long wanted = kinds.Sum(k => _totals.ContainsKey(k) ? _totals[k] : 0);
                    _rowState[i].Text = kinds.Any(k => _totals.ContainsKey(k)) ? wanted.ToString("N0") : "";
                    _rowState[i].ForeColor = Theme.TextSoft;
                }
            }
            int missed = _export == null ? 0 : _export.NotMoved.Count;
            _notMoved.Text = missed == 0 ? ""
                : "Not moved so far: " + missed.ToString("N0") + " (listed at the end, with what to fix in AyaNova 7).";
            _notMoved.Visible = missed > 0 && _running;
        }

        string TimeLeft(long done)
        {
            // No estimate until the first record arrives, and none when the scan found nothing to
            // count.
            if (_sinceFirstRecord == null || _total == 0) return "";
            double seconds = _sinceFirstRecord.Elapsed.TotalSeconds;
            // The first two minutes aren't enough to judge the rate from.
            if (seconds < 120 || done == 0) return "Working out the time left...";
            // A straight average over the time since the first record. With 120 seconds gone and
            // 10,000 made of 70,000, it gives 83.3 per second and 720 seconds left, shown as
            // "About 12 minutes left".
            double perSecond = done / seconds;
            double left = (_total - done) / perSecond;
            if (left < 60) return "Less than a minute left";
            return "About " + Took(TimeSpan.FromSeconds(left)) + " left";
        }

        static string Took(TimeSpan t)
        {
            if (t.TotalMinutes < 1) return "less than a minute";
            if (t.TotalMinutes < 60)
            {
                // Rounded, so 59.6 minutes reads as "60 minutes" and not yet as an hour.
                int m = (int)Math.Round(t.TotalMinutes);
                return m + (m == 1 ? " minute" : " minutes");
            }
            // From an hour up, minutes are truncated and not rounded. 1 h 59.8 m shows as "1 hour
            // 59 minutes".
            int h = (int)t.TotalHours, mins = t.Minutes;
            return h + (h == 1 ? " hour" : " hours")
                + (mins > 0 ? " " + mins + (mins == 1 ? " minute" : " minutes") : "");
        }

        void AskStop()
        {
            // Guards against a second question while one is open, because the button can be
            // clicked again before the dialog shows.
            if (!_running || _stopAsked) return;
            _stopAsked = true;
            try
            {
                if (MessageBox.Show(this,
                        "Stop moving the records?\r\n\r\n"
                        + "What's in AyaNova 8 so far would be incomplete. "
                        + "Moving again starts over: AyaNova 8 is erased again first.",
                        "AyaNova move", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                // The move may have ended while the question was open, and then there is nothing
                // to stop.
                if (!_running) return;   // it finished while the question was asked
                AyaNova.PlugIn.V8.ProgressForm current = AyaNova.PlugIn.V8.ProgressForm.Current;
                // Stopping is cooperative: the engine checks KeepGoing and ends after the record
                // it is on.
                if (current != null) current.KeepGoing = false;
                _stopPressed = true;
                _stop.Enabled = false;
                _status.Set(NoticeKind.Plain, null, "Stopping after the record being moved now...");
                Tidy();
            }
            finally { _stopAsked = false; }
        }

        /// <summary>
        /// What wasn't moved, in full: the report's file, read here so the whole list can be
        /// seen, printed, or set aside as a file. Does nothing until there is one.
        /// </summary>
        void ShowReport()
        {
            MoveReport rep = Window.State.Report;
            if (rep == null || !System.IO.File.Exists(rep.NotMovedFile)) return;
            string text;
            try { text = System.IO.File.ReadAllText(rep.NotMovedFile); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "AyaNova move"); return; }
            using (ReportWindow report = new ReportWindow("What wasn't moved", text,
                System.IO.Path.GetFileName(rep.NotMovedFile)))
                report.ShowDialog(this);
        }

        void Tidy()
        {
            KeepOrder();
            // Ordered once now, and again after pending layout has run, since notices that change
            // visibility may have moved controls.
            BeginInvoke((Action)KeepOrder);
        }

        /// <summary>The message of the (wrapped) problem the engine reported.</summary>
        static string Plain(Exception ex)
        {
            // The first MoveException down the chain gives the message. Without one, the innermost
            // exception's message is used.
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is MoveException) return e.Message;
            Exception inner = ex;
            while (inner.InnerException != null) inner = inner.InnerException;
            return inner.Message;
        }

        /// <summary>Goes on to the checks once the move has finished and its report is
        /// written.</summary>
        public override void NextPressed()
        {
            // Next does nothing while the move runs or before a report exists.
            if (_running || Window.State.Report == null) return;
            Window.ShowPage(new CheckPage(), true);
        }
    }

    /// <summary>
    /// A list of the records that weren't moved, read in a window of its own instead of squeezed
    /// into a few lines of the page that's moving. Can be printed or set aside as a file from here.
    /// </summary>
    class ReportWindow : Form
    {
        public ReportWindow(string title, string text, string suggestedFileName)
        {
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = title;
            Font = Theme.Body;
            // Sizes are written in 96-dpi pixels; the Dpi AutoScaleMode rescales them on screens
            // of another dpi.
            ClientSize = new System.Drawing.Size(760, 560);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            var box = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Dock = DockStyle.Fill, Font = new System.Drawing.Font("Consolas", 10),
                BackColor = System.Drawing.Color.White,
                Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                BorderStyle = BorderStyle.None
            };
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(12, 11, 12, 0), BackColor = Theme.Rail
            };
            Button close = StepPage.MakeButton("Close", true);
            close.Click += (s, e) => Close();
            Button print = StepPage.MakeButton("Print...", false);
            print.Click += (s, e) => Print(this, title, text);
            Button save = StepPage.MakeButton("Save...", false);
            save.Click += (s, e) => Save(this, text, suggestedFileName);
            bar.Controls.AddRange(new Control[] { close, print, save });
            Controls.Add(box);
            Controls.Add(bar);
            CancelButton = close;
            // The text is left unselected and focus goes to Close, so Escape or Enter simply
            // closes the window.
            Shown += (s, e) => { box.SelectionStart = 0; box.SelectionLength = 0; close.Focus(); };
        }

        /// <summary>Saves the listing as a plain text file.</summary>
        public static void Save(IWin32Window owner, string text, string suggestedFileName)
        {
            using (var save = new SaveFileDialog
            {
                FileName = suggestedFileName, Filter = "Text file (*.txt)|*.txt",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            })
            {
                if (save.ShowDialog(owner) != DialogResult.OK) return;
                // Written as UTF-8 with a byte order mark, so any editor opening the file can tell
                // the encoding.
                System.IO.File.WriteAllText(save.FileName, text, System.Text.Encoding.UTF8);
            }
        }

        /// <summary>Printed in a fixed width face, one page after another.</summary>
        public static void Print(IWin32Window owner, string title, string text)
        {
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            int next = 0;
            using (var font = new System.Drawing.Font("Consolas", 9))
            using (var document = new System.Drawing.Printing.PrintDocument { DocumentName = title })
            {
                document.PrintPage += (s, e) =>
                {
                    float y = e.MarginBounds.Top;
                    float lineHeight = font.GetHeight(e.Graphics);
                    // Lines are printed as they come, with no wrapping. A line wider than the
                    // margins is clipped.
                    while (next < lines.Length && y + lineHeight <= e.MarginBounds.Bottom)
                    {
                        e.Graphics.DrawString(lines[next++], font, System.Drawing.Brushes.Black,
                            e.MarginBounds.Left, y);
                        y += lineHeight;
                    }
                    // next carries across PrintPage calls, so each page picks up where the last
                    // one stopped.
                    e.HasMorePages = next < lines.Length;
                };
                using (var dialog = new PrintDialog { Document = document, UseEXDialog = true })
                {
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                    // Reset before printing, so the job always starts from the first line.
                    next = 0;
                    document.Print();
                }
            }
        }
    }
}
