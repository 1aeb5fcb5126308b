/*
 * Draws a custom-painted announcement: a tinted rounded panel with an optional tick or warning
 * mark, a bold title and body lines. It sets its own height to fit the text. Set replaces the
 * content and AddSmall appends a smaller line. Both go through Changed, which updates the
 * accessible name, shows the control, refits the height and repaints. FitHeight and OnPaint
 * measure the same parts with the same flags, width and gap, so the painted text fills the
 * computed height exactly. Every dimension is scaled from 96 DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Graph = System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace AyaNovaMove.UI
{
    /// <summary>
    /// Tick or "!" panel announcement for a page
    /// (tinted rounded panel with the mark on the left and a bold line on top of the text under it).
    /// It sizes its height from its text.
    /// </summary>
    internal class Notice : Control
    {
        private NoticeKind _kind;
        private string _title;
        /// <summary>
        /// The bool is true for a line drawn in the small font.
        /// </summary>
        private readonly List<KeyValuePair<string, bool>> _lines = new List<KeyValuePair<string, bool>>();  // text, small?
        /// <summary>
        /// Guards against re-entry: setting Height raises OnSizeChanged, which calls FitHeight
        /// again.
        /// </summary>
        private bool _sizing;

        /// <summary>
        /// The same flags are used for measuring and drawing. NoPrefix keeps '&amp;' literal, and
        /// WordBreak wraps to TextWidth.
        /// </summary>
        private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;

        public Notice()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            AccessibleRole = AccessibleRole.StaticText;
        }

        public void Set(NoticeKind kind, string title, params string[] lines)
        {
            _kind = kind;
            _title = title;
            _lines.Clear();
            // Null lines are skipped.
            foreach (string l in lines) if (l != null) _lines.Add(new KeyValuePair<string, bool>(l, false));
            Changed();
        }

        /// <summary>An extra smaller line under the main ones.</summary>
        public void AddSmall(string line)
        {
            _lines.Add(new KeyValuePair<string, bool>(line, true));
            Changed();
        }

        private void Changed()
        {
            // The screen-reader name is the title and all lines joined with spaces, with empty
            // ones left out.
            AccessibleName = string.Join(" ", new[] { _title }.Concat(_lines.Select(l => l.Key)).Where(t => !string.IsNullOrEmpty(t)));
            // Any content change makes the notice visible.
            Visible = true;
            FitHeight();
            Invalidate();
        }

        /// <summary>
        /// At 144 DPI, S is 1.5, so PadX is 21 and IconSize is 28 (28.5 truncated).
        /// </summary>
        private float S => Theme.Dpi(this) / 96f;
        private int PadX => (int)(14 * S);
        private int PadY => (int)(11 * S);
        /// <summary>
        /// A Plain notice has no mark, so its text starts at PadX.
        /// </summary>
        private int IconSize => _kind == NoticeKind.Plain ? 0 : (int)(19 * S);
        private int TextLeft => PadX + (IconSize > 0 ? IconSize + (int)(11 * S) : 0);
        /// <summary>
        /// The 50-pixel floor keeps measuring sensible while the control is still very narrow.
        /// </summary>
        private int TextWidth => Math.Max(50, Width - TextLeft - PadX);

        private IEnumerable<Tuple<string, Font>> Parts()
        {
            if (!string.IsNullOrEmpty(_title)) yield return Tuple.Create(_title, Theme.Bold);
            foreach (var l in _lines) yield return Tuple.Create(l.Key, l.Value ? Theme.Small : Theme.Body);
        }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); FitHeight(); }

        private void FitHeight()
        {
            // With no width yet, there is nothing to wrap text against.
            if (_sizing || Width <= 0) return;
            _sizing = true;
            try
            {
                int h = PadY * 2;
                int gap = (int)(3 * S);
                // Each part adds its wrapped height plus a gap. At 96 DPI, parts 16 and 14 high
                // give 22+19+17 = 58.
                foreach (var p in Parts()) h += TextRenderer.MeasureText(p.Item1, p.Item2, new Size(TextWidth, 0), Flags).Height + gap;
                // The trailing gap is dropped, giving 55 in that example. The floor keeps the mark
                // plus padding (41 at 96 DPI) inside the panel.
                Height = Math.Max(h - gap, IconSize + PadY * 2);
            }
            finally { _sizing = false; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's colour makes the corners outside the rounded path blend in.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Window);

            Color fill = _kind == NoticeKind.Ok ? Theme.OkBack : _kind == NoticeKind.Warning ? Theme.WarnBack : Theme.Panel;
            Color text = _kind == NoticeKind.Ok ? Theme.OkText : _kind == NoticeKind.Warning ? Theme.WarnText : Color.FromArgb(59, 59, 59);

            g.SmoothingMode = Graph.SmoothingMode.AntiAlias;
            // Width-1 and Height-1 keep the right and bottom edges of the path inside the control.
            using (Graph.GraphicsPath path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), (int)(6 * S)))
            using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);

            // The mark is nudged down one scaled pixel to line up with the first line of text.
            var iconBox = new Rectangle(PadX, PadY + (int)(1 * S), IconSize, IconSize);
            if (_kind == NoticeKind.Ok) Theme.DrawTick(g, iconBox, Theme.OkMark);
            else if (_kind == NoticeKind.Warning) Theme.DrawWarning(g, iconBox, Theme.WarnMark);

            int y = PadY;
            int gap = (int)(3 * S);
            foreach (var p in Parts())
            {
                // Each part is re-measured so y advances exactly as it did in FitHeight.
                Size sz = TextRenderer.MeasureText(p.Item1, p.Item2, new Size(TextWidth, 0), Flags);
                TextRenderer.DrawText(g, p.Item1, p.Item2, new Rectangle(TextLeft, y, TextWidth, sz.Height), text, Flags);
                y += sz.Height + gap;
            }
        }
    }
}
