/*
 * Runs the move as a step-by-step wizard that shows one StepPage at a time in the right-hand
 * panel, with the step rail on the left and Back, Next and Close in the footer. ShowPage swaps
 * pages, gives each page a reference to this window and listens to its ButtonsChanged event to
 * keep the footer in step. If asked, it also pushes the page being left onto a history stack,
 * which GoBack pops. Next only forwards to the current page, which decides what happens. Closing
 * is refused while the engine thread is busy; otherwise the working copy is discarded unless the
 * state says to keep it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AyaNovaMove.UI
{
    /// <summary>
    /// The whole application: step rail on the left, a host for the current page on the right, Back / Next / Close in a footer.
    /// </summary>
    internal class MoveWindow : Form
    {
        private readonly StepRail _rail = new StepRail { Dock = DockStyle.Left, Width = 196 };
        private readonly Panel _host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Window };
        /// <summary>
        /// Holds the extra buttons the current page supplies; ShowPage empties and refills it on
        /// every swap.
        /// </summary>
        private readonly FlowLayoutPanel _footerLeft = new FlowLayoutPanel
        {
            AutoSize = true, Anchor = AnchorStyles.Left, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, BackColor = Theme.Rail, Margin = new Padding(0)
        };
        private readonly Button _back = StepPage.MakeButton("Back");
        private readonly Button _next = StepPage.MakeButton("Next", true);
        private readonly Button _close = StepPage.MakeButton("Close");

        /// <summary>
        /// The page on show; it is null only until the constructor's first ShowPage.
        /// </summary>
        private StepPage _page;
        /// <summary>
        /// Pages left with remember true; popping re-shows the same page object, so it comes back
        /// with whatever state it had.
        /// </summary>
        private readonly System.Collections.Generic.Stack<StepPage> _history = new System.Collections.Generic.Stack<StepPage>();

        public MoveState State { get; private set; } = new MoveState();

        /// <summary>folder is the move folder; the first page is the coming-back page if one is waiting, otherwise the find page.</summary>
        public MoveWindow(string folder)
        {
            // Layout is suspended while the controls are built so it runs once at the end.
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "AyaNova move";
            Font = Theme.Body;
            BackColor = Theme.Window;
            ClientSize = new Size(820, 580);
            MinimumSize = new Size(700, 500);
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon can't be read, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // the footer
            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 60, ColumnCount = 2, RowCount = 1,
                BackColor = Theme.Rail, Padding = new Padding(16, 0, 16, 0)
            };
            // Column 0 takes all spare width, so the auto-sized button group in column 1 sits
            // against the right edge.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Draws a one-pixel separator along the top of the footer.
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Theme.Line)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            var right = new FlowLayoutPanel
            {
                AutoSize = true, Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, BackColor = Theme.Rail, Margin = new Padding(0)
            };
            right.Controls.AddRange(new Control[] { _back, _next, _close });
            footer.Controls.Add(_footerLeft, 0, 0);
            footer.Controls.Add(right, 1, 0);

            _back.Click += delegate { GoBack(); };
            // Next has no logic here; the current page decides what pressing it means.
            _next.Click += delegate { if (_page != null) _page.NextPressed(); };
            _close.Click += delegate { Close(); };
            // Pressing Enter also triggers Next.
            AcceptButton = _next;

            // WinForms docks the last-added control first, so the footer spans the full width
            // under both the rail and the host, and the Fill host takes what is left.
            Controls.Add(_host);
            Controls.Add(_rail);
            Controls.Add(footer);
            ResumeLayout(false);
            PerformLayout();

            // A null result means nothing is waiting. The first page is shown with remember false,
            // so Back has nowhere to go from it.
            string waiting = ComingBackPage.FindWaiting();
            StepPage first = waiting != null ? (StepPage)new ComingBackPage(folder, waiting) : new FindPage(folder);
            ShowPage(first, remember: false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing is cancelled rather than left to interrupt work in progress.
            if (EngineThread.Instance.Busy)
            {
                MessageBox.Show(this, "Please wait: AyaNova move is still working. The window can be closed when it's done.",
                    "AyaNova move", MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true;
                return;
            }

            // Don't leave the working copy behind unless it is to be kept
            WorkingCopy copy = State.Copy;
            if (copy != null && !State.KeepCopy)
            {
                Cursor = Cursors.WaitCursor;
                // Discarding runs on the engine thread and this call waits for it, with a wait
                // cursor shown meanwhile.
                EngineThread.Instance.RunAndWait(delegate
                {
                    copy.Discard(delegate(string s)
                    {
                        // Each message is written to the log file in the work folder as a sortable
                        // timestamp, a tab, the text and CRLF. A failed write is ignored so
                        // closing carries on.
                        try { System.IO.File.AppendAllText(System.IO.Path.Combine(copy.WorkFolder, MoveToV8.LogName), DateTime.Now.ToString("s") + "\t" + s + "\r\n"); } catch { }
                    });
                }, 120000);
            }
            base.OnFormClosing(e);
        }

        /// <summary>Swap in a page. remember = add the current one to what Back returns to.</summary>
        public void ShowPage(StepPage page, bool remember = true)
        {
            // Unhooking stops the old page's events from changing the footer; PageButtonsChanged
            // also ignores any sender that is not the current page.
            if (_page != null)
            {
                _page.ButtonsChanged -= PageButtonsChanged;
                _host.Controls.Remove(_page);
                // GoBack passes remember false, so the page it leaves is dropped and Back keeps
                // walking back.
                if (remember) _history.Push(_page);
            }
            _page = page;
            page.Window = this;
            page.Dock = DockStyle.Fill;
            page.ButtonsChanged += PageButtonsChanged;
            _host.Controls.Add(page);
            // Scales the page to the form's DPI after it joins the host.
            page.PerformAutoScale();
            _rail.Current = page.StepIndex;
            _footerLeft.Controls.Clear();
            foreach (Control c in page.FooterButtons) _footerLeft.Controls.Add(c);
            // Entered runs before the footer reads the button properties, so a page can set
            // NextText and the others inside Entered.
            page.Entered();
            PageButtonsChanged(page, EventArgs.Empty);
            page.Relayout();
            // BeginInvoke needs a window handle, so the deferred second layout is queued only when
            // the page has one.
            if (page.IsHandleCreated) page.BeginInvoke(new Action(page.Relayout)); // once more, after the WinForms layout passes
        }

        private void GoBack()
        {
            // An empty history does nothing; Back is disabled in that case anyway.
            if (_history.Count == 0) return;
            ShowPage(_history.Pop(), remember: false);
        }

        private void PageButtonsChanged(object sender, EventArgs e)
        {
            if (sender != _page) return;
            _next.Text = _page.NextText;
            _close.Text = _page.CloseText;
            _next.Enabled = _page.NextEnabled;
            // A page with empty NextText hides Next altogether.
            _next.Visible = !string.IsNullOrEmpty(_page.NextText);
            // Back needs both the page's permission and at least one page to return to.
            _back.Enabled = _page.BackEnabled && _history.Count > 0;
        }
    }
}
