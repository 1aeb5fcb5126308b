/*
 * The page shown once the records are in AyaNova 8. The constructor builds its controls once and
 * fixes their order in Body with Order and KeepOrder. Entered reads the shared Window.State
 * (Report, Store, RecordsTook) on every visit and rewrites the texts, visibility and footer
 * buttons from it. A non-null State.Store means files are still to send, so Next leads to
 * FilesPage. When it is null, Next is disabled with empty text and NextPressed does nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AyaNova.PlugIn.V8;

namespace AyaNovaMove.UI
{
	internal class CheckPage : StepPage
	{
		readonly Notice _done;
		readonly LinkLabel _seeReport;
		readonly Notice _files;
		readonly LinkLabel _support;
		readonly Label _lookHeading;
		readonly Label _look;
		readonly Button _open;

		public CheckPage()
		{
			StepIndex = 4;
			AddHeading("Your records are in AyaNova 8");
			_done = AddNotice();
			_seeReport = new LinkLabel
			{
				Text = "See what wasn't moved, and what to fix in AyaNova 7", AutoSize = true,
				Margin = new Padding(0, 0, 0, 14),
				LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark, Tag = "natural",
				Visible = false,
			};
			// The link is shown only when at least one record or line was skipped, which Entered
			// decides.
			_seeReport.LinkClicked += (s, e) => ShowReport();
			Body.Controls.Add(_seeReport);

			_lookHeading = AddText("Have a look before the files move", false, false);
			_lookHeading.Font = Theme.Bold;
			_lookHeading.Margin = new Padding(0, 0, 0, 4);
			_look = AddText("Moved users start out inactive, and the SuperUser doesn't see business records. " +
				"Log in to AyaNova 8 as SuperUser, set up your own user (active, with roles, a login name and a password), " +
				"then log in as that user and look around: your clients, work orders, parts. " +
				"If something looks wrong, tell us before you go on.");
			_open = MakeButton("Open AyaNova 8 in my browser");
			_open.Click += (s, e) => OpenBrowser();
			var row = AddRow(_open);
			row.Tag = "natural";

			_files = AddNotice();
			_support = new LinkLabel
			{
				AutoSize = true,
				Font = Theme.Small, ForeColor = Theme.TextSoft,
				Margin = new Padding(0, 4, 0, 0),
				LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark,
				UseMnemonic = false,
			};
			_support.LinkClicked += (s, e) => EmailSupport();
			Body.Controls.Add(_support);
			// _open.Parent is listed instead of _open, so the container that AddRow put the button
			// into is what gets placed in Body's order.
			Order = new Control[] { _done, _seeReport, _lookHeading, _look, _open.Parent, _files, _support };
			KeepOrder();
		}

		public override void Entered()
		{
			var st = Window.State;
			var report = st.Report;
			// With no report the count is taken as 0 and the summary says everything was moved.
			// For example, 1 gives "1 record or line couldn't be moved." and 1234 gives "1,234
			// records or lines…", with N0 using the current culture's group separator.
			int skipped = report == null ? 0 : report.NotMovedCount;
			_done.Set(NoticeKind.Ok, null, "Moved in " + Took(st.RecordsTook) + ". " +
				(skipped == 0 ? "Everything was moved."
					: skipped.ToString("N0") + (skipped == 1 ? " record or line couldn't be moved." : " records or lines couldn't be moved.")));
			_seeReport.Visible = skipped > 0;

			var store = st.Store;
			if (store != null)
			{
				var files = store.Data.Files;
				// Files whose Kind is V8.WikiFileKind count as wiki files, and every other file
				// counts as a linked document.
				int wiki = files.Count(f => f.Kind == V8.WikiFileKind), docs = files.Count - wiki;
				// The breakdown is added only when both kinds are present. For example, 3 wiki
				// files and 5 documents add ": 3 wiki files and 5 linked documents", while 8 wiki
				// files alone add nothing because the total already covers them.
				string where = wiki > 0 && docs > 0 ? ": " + Count(wiki, "wiki file", "wiki files") + " and " + Count(docs, "linked document", "linked documents") : "";
				_files.Set(NoticeKind.Plain, "Files come next", Count(files.Count, "file", "files") + ", " +
					Scan.Size(files.Sum(f => f.Size)) + where + ". AyaNova 8 can be used while they move.",
					"You can close this now and move the files later: open AyaNova move again on this computer and it " +
					"carries on with them. Sending them logs the SuperUser out of your web browser, if it's logged in there.");
				SetButtons("Move the files now", true);
				CloseText = "Close, move files later";
			}
			else
			{
				// Nothing follows this page when there are no files, so the heading drops "before
				// the files move".
				_lookHeading.Text = "Have a look";
				_files.Set(NoticeKind.Ok, "The move is complete", "There are no files to move.");
				SetButtons("", false);
				CloseText = "Close";
			}

			if (report != null)
			{
				const string link = "Email them the support file";
				_support.Text = "Asked for help by AyaNova support? " + link + " (reference " + report.ReferenceCode + "; no names or record contents in it).";
				// The clickable area starts where the link phrase is found (ordinal search) and
				// spans only its length, so the reference code around it stays plain text.
				_support.LinkArea = new LinkArea(_support.Text.IndexOf(link, StringComparison.Ordinal), link.Length);
				_support.Visible = true;
			}
			else
			{
				_support.Visible = false;
			}
			SetButtons(NextText, NextEnabled);
			KeepOrder();
		}

		void OpenBrowser()
		{
			// GuessClientUrl is preferred and the sign-in server is the fallback; if both are null
			// or empty the click does nothing.
			var where = util.GuessClientUrl ?? Window.State.SignIn?.Server;
			if (string.IsNullOrEmpty(where)) return;
			try { System.Diagnostics.Process.Start(where); }
			catch (Exception ex)
			{
				MessageBox.Show(this, "Couldn't open the web browser: " + ex.Message + "\r\n\r\nOpen " + where + " yourself.", "AyaNova move");
			}
		}

		void EmailSupport()
		{
			var report = Window.State.Report;
			if (report == null) return;
			try { report.OpenEmail(); }
			catch (Exception ex) { MessageBox.Show(this, ex.Message, "AyaNova move"); }
		}

		void ShowReport()
		{
			var report = Window.State.Report;
			// A missing or unset report file ends the click silently, with no message.
			if (report == null || !File.Exists(report.NotMovedFile)) return;
			string text;
			try { text = File.ReadAllText(report.NotMovedFile); }
			catch (Exception ex) { MessageBox.Show(this, ex.Message, "AyaNova move"); return; }
			using (var box = new ReportWindow("What wasn't moved", text, Path.GetFileName(report.NotMovedFile)))
				box.ShowDialog(this);
		}

		/// <summary>
		/// The singular is used only for exactly 1, so 0 reads "0 files".
		/// </summary>
		static string Count(long n, string one, string many) { return n.ToString("N0") + " " + (n == 1 ? one : many); }

		/// <summary>
		/// Worked values: 30 s gives "less than a minute". 90 s is 1.5 minutes, which Math.Round
		/// (round-half-to-even) makes "2 minutes". 59.7 minutes rounds to "60 minutes". 2 h 5 min
		/// 40 s gives "2 hours 5 minutes", because hours and minutes are truncated and a zero
		/// minute part is left out.
		/// </summary>
		internal static string Took(TimeSpan t)
		{
			if (t.TotalMinutes < 1) return "less than a minute";
			if (t.TotalMinutes < 60)
			{
				int m = (int)Math.Round(t.TotalMinutes);
				return m + (m == 1 ? " minute" : " minutes");
			}
			int h = (int)t.TotalHours, mm = t.Minutes;
			return h + (h == 1 ? " hour" : " hours") + (mm > 0 ? " " + mm + (mm == 1 ? " minute" : " minutes") : "");
		}

		public override void NextPressed()
		{
			// This guards the no-files case, where the button has already been disabled.
			if (Window.State.Store == null) return;
			Window.ShowPage(new FilesPage(), true);
		}
	}
}
