using System;
using System.Drawing;
using System.Windows.Forms;

namespace AyaNovaMove.UI
{
    /// <summary>
    /// Lays its two children side by side, each half the width, both as tall as the taller
    /// one's content, and takes that height itself.
    /// </summary>
    internal class TwoColumns : Panel
    {
        const int Gap = 12;

        public TwoColumns()
        {
            BackColor = Theme.Window;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (Controls.Count == 0) return;
            int width = Math.Max(1, (ClientSize.Width - Gap * (Controls.Count - 1)) / Controls.Count);
            int height = 0;
            // Heights are measured at the column width, so text that wraps there is counted.
            foreach (Control c in Controls)
                height = Math.Max(height, c.GetPreferredSize(new Size(width, 0)).Height);
            for (int i = 0; i < Controls.Count; i++)
                Controls[i].SetBounds(i * (width + Gap), 0, width, height);
            // Setting Height lays this out again, so it is only set when it changes.
            if (Height != height) Height = height;
        }
    }
}
