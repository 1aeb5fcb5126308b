/*
 * Gathers small helpers shared by pages. They open the browser at the client address, start a
 * support email, show the "not moved" file, and build the support link. They also format counts
 * and durations and reduce exceptions to one readable line. Failures in the actions are shown in
 * message boxes rather than thrown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AyaNovaMove.UI
{
    /// <summary>Small bits most pages share: open the web browser, email support, "what wasn't moved" report.</summary>
    internal static class PageHelp
    {
        public static void OpenBrowser(IWin32Window owner, MoveState state)
        {
            // A guessed client address is preferred, then the signed-in server; with neither,
            // nothing happens.
            string url = AyaNova.PlugIn.V8.util.GuessClientUrl ?? (state.SignIn == null ? null : state.SignIn.Server);
            if (string.IsNullOrEmpty(url)) return;
            // Starting a URL opens the default handler. If that fails, the message gives the
            // address so the user can open it.
            try { System.Diagnostics.Process.Start(url); }
            catch (Exception ex) { MessageBox.Show(owner, "Couldn't open the web browser: " + ex.Message + "\r\n\r\nOpen " + url + " yourself.", "AyaNova move"); }
        }

        public static void EmailSupport(IWin32Window owner, MoveReport report)
        {
            if (report == null) return;
            try { report.OpenEmail(); }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, "AyaNova move"); }
        }

        public static void ShowNotMoved(IWin32Window owner, MoveReport report)
        {
            // Does nothing silently when there is no report or the file is missing.
            if (report == null || !File.Exists(report.NotMovedFile)) return;
            string text;
            try { text = File.ReadAllText(report.NotMovedFile); }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, "AyaNova move"); return; }

            using (var box = new ReportWindow("What wasn't moved", text, Path.GetFileName(report.NotMovedFile)))
                box.ShowDialog(owner);
        }

        /// <summary>The "Asked for help by AyaNova support? …" link; clicking it emails the support file.</summary>
        public static LinkLabel SupportLink(StepPage page, Func<MoveReport> report)
        {
            var link = new LinkLabel
            {
                AutoSize = true, Font = Theme.Small, ForeColor = Theme.TextSoft,
                Margin = new Padding(0, 4, 0, 0), LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark,
                UseMnemonic = false, Visible = false
            };
            // The callback is evaluated at click time, so the link emails whichever report is
            // current then.
            link.LinkClicked += delegate { EmailSupport(page, report()); };
            return link;
        }

        /// <summary>Show or hide the link for the support file we'd be emailing.</summary>
        public static void SetSupportLink(LinkLabel l, MoveReport report)
        {
            // The link is hidden whenever there is no report.
            l.Visible = report != null;
            if (report == null) return;
            l.Text = "Asked for help by AyaNova support? Email them the support file (reference " + report.ReferenceCode + "; no names or record contents in it).";
            // Only the phrase "Email them the support file" is clickable; IndexOf finds it in the
            // text built just above.
            l.LinkArea = new LinkArea(l.Text.IndexOf("Email them the support file", StringComparison.Ordinal), "Email them the support file".Length);
        }

        /// <summary>
        /// Count(1, "record", "records") gives "1 record". For 1234 it gives "1,234 records", with
        /// the separator taken from the current culture.
        /// </summary>
        public static string Count(long n, string one, string many) { return n.ToString("N0") + " " + (n == 1 ? one : many); }

        public static string Took(TimeSpan t)
        {
            if (t.TotalMinutes < 1) return "less than a minute";
            // Minutes are rounded, so 59.6 minutes gives "60 minutes" rather than an hour.
            if (t.TotalMinutes < 60) { int m = (int)Math.Round(t.TotalMinutes); return m + (m == 1 ? " minute" : " minutes"); }
            // At an hour or more, whole hours and leftover minutes are used. 90.5 minutes gives
            // h=1, min=30, so "1 hour 30 minutes"; exactly 2 hours gives "2 hours".
            int h = (int)t.TotalHours, min = t.Minutes;
            return h + (h == 1 ? " hour" : " hours") + (min > 0 ? " " + min + (min == 1 ? " minute" : " minutes") : "");
        }

        /// <summary>One readable line from a failure: a MoveException's message is already written for the customer, otherwise the innermost exception's message.</summary>
        public static string Plain(Exception ex)
        {
            // Walks the chain from outermost to innermost, and the first MoveException found wins
            // even when it is nested.
            for (Exception e = ex; e != null; e = e.InnerException) if (e is MoveException) return e.Message;
            Exception last = ex;
            while (last.InnerException != null) last = last.InnerException;
            return last.Message;
        }
    }
}
