/*
 * The last page of a move. The constructor takes the work folder and, when deleting the working
 * copy failed, the reason (null when it succeeded). Entered reads Window.State and splits
 * Export.NotMoved into records and lines versus wiki files and linked documents, which are counted
 * as files. It then writes the summary, the custom reports note, the deletion notice, the folder
 * link and the support link. When State.FilesOnly is set, the summary speaks only of files and
 * points to the records report in the work folder instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AyaNova.PlugIn.V8;

namespace AyaNovaMove.UI
{
	internal class DonePage : StepPage
	{
		readonly Notice _ok, _copy;
		readonly Label _reports;
		readonly LinkLabel _seeList;
		readonly LinkLabel _folder, _support;
		readonly string _workFolder;
		readonly string _discardProblem;

		public DonePage(string workFolder, string discardProblem)
		{
			StepIndex = 6;
			_workFolder = workFolder;
			_discardProblem = discardProblem;
			AddHeading("Your move is finished");
			_ok = AddNotice();
			_seeList = new LinkLabel
			{
				Text = "See what wasn't moved, and what to do about it",
				AutoSize = true, Margin = new Padding(0, 0, 0, 14),
				LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark, Tag = "natural",
				Visible = false,
			};
			_seeList.LinkClicked += (s, e) => PageHelp.ShowNotMoved(this, Window.State.Report);
			Body.Controls.Add(_seeList);
			var nextHeading = AddText("What next", false, false);
			nextHeading.Font = Theme.Bold;
			nextHeading.Margin = new Padding(0, 0, 0, 4);
			var nextText = AddText("Log in to AyaNova 8 and check your files, then start working in AyaNova 8.");
			var keepV7Text = AddText("Your AyaNova 7 is unchanged. Keep it until you're happy with AyaNova 8; anything entered in it from now on stays in AyaNova 7 only.");
			_reports = AddText("");
			_reports.Visible = false;
			_copy = AddNotice();
			_folder = new LinkLabel
			{
				AutoSize = true, Margin = new Padding(0, 0, 0, 14),
				LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark, UseMnemonic = false,
			};
			// The folder is quoted so paths with spaces open in Explorer. A failure to start
			// Explorer is ignored.
			_folder.LinkClicked += (s, e) => { try { Process.Start("explorer.exe", "\"" + _workFolder + "\""); } catch { } };
			Body.Controls.Add(_folder);
			_support = PageHelp.SupportLink(this, () => Window.State.Report);
			Body.Controls.Add(_support);

			var open = MakeButton("Open AyaNova 8 in my browser");
			open.Click += (s, e) => PageHelp.OpenBrowser(this, Window.State);
			FooterButtons.Add(open);
			Order = new Control[] { _ok, _seeList, nextHeading, nextText, keepV7Text, _reports, _copy, _folder, _support };
			KeepOrder();
			SetButtons("");
		}

		public override void Entered()
		{
			var st = Window.State;
			int notMoved = st.Export == null ? 0 : st.Export.NotMoved.Count(n => n.Kind != V8.WikiFileKind && n.Kind != V8.LinkedDocumentKind);
			int refused = (st.Export == null ? 0 : st.Export.NotMoved.Count()) - notMoved;
			string where = st.SignIn == null ? "" : " at " + st.SignIn.Host;
			string result = notMoved == 0 && refused == 0 ? "Everything was moved."
				: notMoved > 0 && refused > 0 ? PageHelp.Count(notMoved, "record or line", "records or lines") + " and " + PageHelp.Count(refused, "file", "files") + " couldn't be moved."
				: notMoved > 0 ? PageHelp.Count(notMoved, "record or line", "records or lines") + " couldn't be moved."
				: PageHelp.Count(refused, "file", "files") + " couldn't be moved.";
			if (st.FilesOnly)
			{
				// In a files-only resume, the record count from this run is not reported. Instead
				// the summary mentions the earlier run's report file if it is in the work folder.
				result = refused == 0 ? "All the waiting files were moved." : PageHelp.Count(refused, "file", "files") + " couldn't be moved.";
				if (File.Exists(Path.Combine(_workFolder, MoveReport.NotMovedName)))
					result += " What wasn't moved among the records is in \"" + MoveReport.NotMovedName + "\" in the folder below.";
			}
			_ok.Set(NoticeKind.Ok, "Your AyaNova 7 records and files are in AyaNova 8" + where + ".", result);
			_seeList.Visible = notMoved + refused > 0;
			var reports = st.Scan == null ? null : st.Scan.Reports;
			// The reports note appears only when at least one report was written. Exactly one
			// report selects "wasn't", and any other count selects "weren't".
			_reports.Visible = reports != null && reports.Written.Count > 0;
			if (_reports.Visible) _reports.Text = "Reports: AyaNova 8 reports are made differently, so your " + reports.CountPhrase("") +
				(reports.Written.Count == 1 ? " wasn't" : " weren't") + " moved. Each one is saved as files in \"v7 custom reports\", in the folder below, as a starting point for an AyaNova 8 report.";
			// A null problem means the working copy was deleted. Otherwise a warning shows the
			// reason and asks the user to delete it.
			if (_discardProblem == null)
				_copy.Set(NoticeKind.Plain, null, "The working copy of your AyaNova 7 database has been deleted. The reports stay in this folder:");
			else
				_copy.Set(NoticeKind.Warning, null, "The working copy of your AyaNova 7 database couldn't be deleted: " + _discardProblem,
					"You can delete it yourself. The reports are in the same folder:");
			_folder.Text = _workFolder;
			PageHelp.SetSupportLink(_support, st.Report);
			CloseText = "Close";
			SetButtons("");
			KeepOrder();
		}
	}
}
