/*
 * Paints the six wizard steps as a vertical list numbered from 1, marking Current. Earlier steps
 * get a tick, the current one a tinted rounded row with a filled numbered circle and bold text,
 * and later ones a plain ring with a soft number. All sizes are 96-DPI units scaled to the
 * control's DPI.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AyaNovaMove.UI
{
    internal class StepRail : Control
    {
        public static readonly string[] Steps =
        {
            "Find AyaNova 7", "What's in it", "Where to", "Move records",
            "Check AyaNova 8", "Move files"
        };

        int _current;

        /// <summary>
        /// Every set repaints the rail. There is no range check: 6 or more draws every step as
        /// done, and a negative value draws all of them as pending.
        /// </summary>
        public int Current
        {
            get { return _current; }
            set
            {
                _current = value;
                Invalidate();
            }
        }

        public StepRail()
        {
            // Custom, double-buffered painting that is redrawn on every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Rail;
            Font = Theme.Body;
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "Steps";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // For example, at 144 DPI the scale is 1.5, so rows are 57 high and circles 33 across.
            float scale = Theme.Dpi(this) / 96f;
            int left = (int)(12 * scale);
            int itemHeight = (int)(38 * scale);
            int circle = (int)(22 * scale);
            int top = (int)(20 * scale);

            // A one-pixel divider on the rail's right edge.
            using (Pen line = new Pen(Theme.Line))
                g.DrawLine(line, Width - 1, 0, Width - 1, Height);

            for (int i = 0; i < Steps.Length; i++)
            {
                // Rows are one item high plus a scaled 4-pixel gap. At scale 1, row i starts at 20
                // + 42 × i.
                Rectangle row = new Rectangle(left, top + i * (itemHeight + (int)(4 * scale)),
                    Width - left * 2 - 1, itemHeight);
                // The circle is centred vertically in its row.
                Rectangle dot = new Rectangle(row.X + (int)(10 * scale), row.Y + (itemHeight - circle) / 2,
                    circle, circle);
                Rectangle text = new Rectangle(dot.Right + (int)(10 * scale), row.Y,
                    row.Right - dot.Right - (int)(10 * scale), itemHeight);

                Color color;
                Font font = Theme.Body;

                if (i == _current)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath pill = Theme.Rounded(row, (int)(6 * scale)))
                    using (SolidBrush fill = new SolidBrush(Theme.AccentLight))
                        g.FillPath(fill, pill);
                    using (SolidBrush fill = new SolidBrush(Theme.Accent))
                        g.FillEllipse(fill, dot);
                    TextRenderer.DrawText(g, (i + 1).ToString(), Theme.Small, dot, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    color = Theme.AccentDark;
                    font = Theme.Bold;
                }
                else if (i < _current)
                {
                    Theme.DrawTick(g, dot, Theme.OkMark);
                    color = Theme.Text;
                }
                else
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // The ring is inset by one pixel so the pen stays inside the circle's bounds.
                    Rectangle inner = new Rectangle(dot.X + 1, dot.Y + 1, dot.Width - 2, dot.Height - 2);
                    using (Pen ring = new Pen(Theme.Disabled))
                        g.DrawEllipse(ring, inner);
                    TextRenderer.DrawText(g, (i + 1).ToString(), Theme.Small, dot, Theme.TextSoft,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    color = Theme.TextSoft;
                }

                // Step names that don't fit end in an ellipsis rather than wrapping.
                TextRenderer.DrawText(g, Steps[i], font, text, color,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
