/*
 * Base for the wizard pages: a top-down, vertically scrolling Body panel, plus helpers that add
 * headings, text, notices, ticks and button rows to it. FitWidths runs on every resize of Body and
 * every control added. It stretches controls to the content width and caps auto-size labels so
 * they wrap; controls tagged "natural" keep their own width. A page reports its button wording and
 * state through SetButtons, which raises ButtonsChanged. Subclasses set Order so KeepOrder can
 * restore their children's positions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AyaNovaMove.UI
{
    // One page of the wizard. The window owns the buttons and the step rail; a page
    // owns its own content and says, through SetButtons, what those should read.
    internal class StepPage : UserControl
    {
        protected readonly FlowLayoutPanel Body;
        /// <summary>
        /// Set by subclasses. KeepOrder puts these children from index 1 onward, leaving index 0
        /// alone.
        /// </summary>
        protected Control[] Order;

        /// <summary>
        /// Assigned from outside; pages read the shared move state through Window.State.
        /// </summary>
        public MoveWindow Window { get; set; }
        public int StepIndex { get; protected set; }
        public string NextText { get; protected set; }
        public bool NextEnabled { get; protected set; }
        public bool BackEnabled { get; protected set; }

        public event EventHandler ButtonsChanged;

        public string CloseText { get; protected set; } = "Close";
        /// <summary>
        /// Subclasses add buttons here in their constructors, for example Save and Print on the
        /// scan page.
        /// </summary>
        public readonly List<Control> FooterButtons = new List<Control>();

        public StepPage()
        {
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.Body;

            NextText = "Next";

            Body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(28, 22, 28, 16),
                BackColor = Theme.Window
            };
            Body.ClientSizeChanged += (s, e) => FitWidths();
            Body.ControlAdded += (s, e) => FitWidths();
            // Switching AutoScroll off, zeroing and hiding the horizontal scroll, then switching
            // it back on is a common WinForms way to keep only the vertical scroll bar. The scroll
            // settings take effect only while AutoScroll is off.
            Body.AutoScroll = false;
            Body.HorizontalScroll.Maximum = 0;
            Body.HorizontalScroll.Visible = false;
            Body.AutoScroll = true;
            Controls.Add(Body);
        }

        /// <summary>
        /// Hooks for subclasses; the base versions do nothing.
        /// </summary>
        public virtual void Entered() { }
        public virtual void NextPressed() { }

        protected void SetButtons(string nextText, bool nextEnabled = false, bool backEnabled = false)
        {
            NextText = nextText;
            NextEnabled = nextEnabled;
            BackEnabled = backEnabled;
            // Raised after all three values are set, so a handler reads a consistent set.
            if (ButtonsChanged != null) ButtonsChanged(this, EventArgs.Empty);
        }

        int ContentWidth
        {
            // Client width minus padding and a 2-pixel allowance, at least 100. For example, a
            // client width of 600 with padding 28 + 28 gives 542.
            get { return Math.Max(100, Body.ClientSize.Width - Body.Padding.Horizontal - 2); }
        }

        void FitWidths()
        {
            int w = ContentWidth;
            Body.SuspendLayout();
            foreach (Control c in Body.Controls)
            {
                Label label = c as Label;
                // A maximum height of 0 leaves height unbounded, so the label wraps at the content
                // width instead of growing wider.
                if (label != null && label.AutoSize)
                    label.MaximumSize = new Size(w - label.Margin.Horizontal, 0);
                else if (!(c.Tag is string s && s == "natural"))
                    c.Width = w - c.Margin.Horizontal;
            }
            Body.ResumeLayout();
        }

        protected Label AddHeading(string text)
        {
            return AddLabel(text, Theme.Heading, Theme.Text, new Padding(0, 0, 0, 10));
        }

        protected Label AddText(string text, bool small = false, bool soft = false)
        {
            return AddLabel(text, small ? Theme.Small : Theme.Body,
                soft ? Theme.TextSoft : Theme.Text, new Padding(0, 0, 0, 12));
        }

        Label AddLabel(string text, Font font, Color color, Padding margin)
        {
            Label label = new Label
            {
                Text = text,
                Font = font,
                ForeColor = color,
                AutoSize = true,
                Margin = margin,
                UseMnemonic = false
            };
            Body.Controls.Add(label);
            return label;
        }

        protected Notice AddNotice()
        {
            // Notices start hidden; a page shows one by setting it.
            Notice notice = new Notice { Margin = new Padding(0, 0, 0, 14), Visible = false };
            Body.Controls.Add(notice);
            return notice;
        }

        protected CheckBox AddTick()
        {
            CheckBox box = new CheckBox
            {
                AutoSize = false,
                CheckAlign = ContentAlignment.TopLeft,
                TextAlign = ContentAlignment.TopLeft,
                Margin = new Padding(0, 0, 0, 10),
                UseMnemonic = false
            };
            // The box grows to the height of its text wrapped within its width.
            EventHandler fit = (s, e) =>
            {
                // 24 pixels are kept for the check glyph, the wrap width is at least 50, and 6
                // pixels are added for padding.
                int height = TextRenderer.MeasureText(box.Text, box.Font,
                    new Size(Math.Max(50, box.Width - 24), 0), TextFormatFlags.WordBreak).Height + 6;
                // Setting Height raises SizeChanged again. Comparing first keeps that second call
                // from changing anything.
                if (box.Height != height) box.Height = height;
            };
            box.SizeChanged += fit;
            box.TextChanged += fit;
            Body.Controls.Add(box);
            return box;
        }

        public void Relayout()
        {
            FitWidths();
            KeepOrder();
            Body.PerformLayout();
        }

        protected void KeepOrder()
        {
            if (Order == null) return;
            for (int i = 0; i < Order.Length; i++)
                Body.Controls.SetChildIndex(Order[i], i + 1);
        }

        protected FlowLayoutPanel AddRow(params Control[] controls)
        {
            // A wrapping row sized to its buttons. Callers may tag it "natural" to keep FitWidths
            // from stretching it.
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12),
                BackColor = Theme.Window
            };
            foreach (Control c in controls)
                row.Controls.Add(c);
            Body.Controls.Add(row);
            return row;
        }

        public static Button MakeButton(string text, bool primary = false)
        {
            // AutoSize with GrowOnly, and a minimum size.
            Button b = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                MinimumSize = new Size(96, 32),
                Padding = new Padding(10, 0, 10, 0),
                FlatStyle = FlatStyle.Flat,
                Font = Theme.Body,
                UseMnemonic = false,
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            Style(b, primary);
            // Restyled whenever Enabled changes, so the disabled colours follow the state.
            b.EnabledChanged += (s, e) => Style(b, primary);
            return b;
        }

        static void Style(Button b, bool primary)
        {
            // The disabled look takes priority over primary.
            if (!b.Enabled)
            {
                b.BackColor = Theme.Rail;
                b.ForeColor = Theme.Disabled;
                b.FlatAppearance.BorderColor = Color.FromArgb(218, 218, 218);
                return;
            }
            if (primary)
            {
                b.BackColor = Theme.Accent;
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = Theme.Accent;
                b.FlatAppearance.MouseOverBackColor = Theme.AccentDark;
                return;
            }
            b.BackColor = Color.White;
            b.ForeColor = Theme.Text;
            b.FlatAppearance.BorderColor = Theme.ButtonBorder;
            b.FlatAppearance.MouseOverBackColor = Theme.Panel;
        }
    }
}
