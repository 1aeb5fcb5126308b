using System;
using System.Linq;
using System.Windows.Forms;
using AyaNova.PlugIn.V8;

namespace AyaNovaMove.UI
{
	/// <summary>
	/// Last step of the move: sends the waiting files to AyaNova 8 with live progress and a Stop,
	/// writes the files reports, and deletes the working copy unless files still wait.
	/// </summary>
	internal class FilesPage : StepPage
	{
		readonly Label _to;
		readonly Label _what;
		readonly ProgressBar _bar;
		readonly TableLayoutPanel _form;
		readonly WherePage.EnterBox _code;
		readonly Label _codeText;
		readonly Notice _status;
		readonly Notice _result;
		readonly Notice _leaveOpen;
		readonly Button _stop;
		readonly Timer _timer;
		// The files that were waiting when this page started on them.
		int _total;
		bool _begun;
		bool _running;
		bool _stopPressed;

		public FilesPage()
		{
			StepIndex = 5;
			AddHeading("Moving your files");
			_to = AddText("", false, false);
			_status = AddNotice();
			_what = AddText("", false, false);
			_what.Font = Theme.Bold;
			_what.Margin = new Padding(0, 0, 0, 4);
			_bar = new ProgressBar { Style = ProgressBarStyle.Continuous, Maximum = 1000, Height = 8, Margin = new Padding(0, 4, 0, 14) };
			Body.Controls.Add(_bar);

			_form = WherePage.Fields();
			_code = new WherePage.EnterBox { Width = 120, MaxLength = 8 };
			_form.Controls.Add(WherePage.FieldLabel("Code"));
			_form.Controls.Add(_code);
			Body.Controls.Add(_form);
			_codeText = AddText(WherePage.CodeHelp, true, false);
			_result = AddNotice();
			_leaveOpen = AddNotice();
			_leaveOpen.Set(NoticeKind.Plain, null,
				"Leave this window open until the files are done; AyaNova 8 can be used meanwhile. "
				+ "Stopping is safe: the files sent so far stay in AyaNova 8, and the rest can be moved later.");

			_stop = MakeButton("Stop", false);
			_stop.Enabled = false;
			_stop.Click += (s, e) => Stop();
			FooterButtons.Add(_stop);
			Order = new Control[] { _to, _status, _what, _bar, _form, _codeText, _result, _leaveOpen };
			ShowCode(false);
			KeepOrder();

			_timer = new Timer { Interval = 500 };
			_timer.Tick += (s, e) => ShowProgress();
			_code.TextChanged += (s, e) => Buttons();
			_code.EnterPressed += (s, e) => NextPressed();
			SetButtons("", false, false);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) _timer.Dispose();
			base.Dispose(disposing);
		}

		void ShowCode(bool show)
		{
			_form.Visible = _codeText.Visible = show;
			if (!show) _code.Text = "";
		}

		void Buttons()
		{
			// Next is offered only while AyaNova 8 waits for the two-factor code.
			SetButtons(_code.Visible ? "Move the files" : "", _code.Visible && _code.Text.Trim().Length > 0 && !_running);
		}

		public override void Entered()
		{
			// Once the files pass is on or has run, coming here again doesn't start it again.
			if (_begun) { SetButtons(NextText, NextEnabled, BackEnabled); return; }
			_begun = true;
			var store = Window.State.Store;
			_total = store.WaitingCount;
			_to.Text = "To " + Window.State.SignIn.Host + ": " + PageHelp.Count(_total, "file", "files") + ", "
				+ Scan.Size(store.Data.Files.Where(f => !store.IsFinished(f.N)).Sum(f => f.Size)) + ".";
			Start(null);
		}

		public override void NextPressed()
		{
			if (_running || !_code.Visible || _code.Text.Trim().Length == 0) return;
			Start(_code.Text);
		}

		/// <summary>Makes sure the move is still signed in (sending the code when one is given), then moves the files.</summary>
		async void Start(string code)
		{
			var state = Window.State;
			var signIn = state.SignIn;
			var export = state.Export;
			var store = state.Store;
			var copy = state.Copy;
			var target = state.Target;
			_running = true;
			_status.Set(NoticeKind.Plain, null, code == null ? "Checking the sign-in to AyaNova 8..." : "Checking the code...");
			Buttons();
			KeepOrder();
			KeepAwake.On();
			_timer.Start();

			bool signedIn = false;
			Tuple<MoveReport, string> result = null;
			Exception problem = null;
			try
			{
				result = await EngineThread.Instance.Run(() =>
				{
					// AyaNova 8 signs the move out when the SuperUser signs in somewhere else; the
					// move then signs in again with the password it was given.
					var step = code != null ? signIn.EnterCode(code)
						: signIn.StillSignedIn() ? V8SignIn.Step.SignedIn : signIn.SignInAgain();
					if (step == V8SignIn.Step.NeedsCode) return null;
					signedIn = true;
					string discardProblem;
					var report = MoveToV8.FinishFiles(export, store, copy, target, out discardProblem);
					return Tuple.Create(report, discardProblem);
				});
			}
			catch (Exception ex) { problem = ex; }
			finally
			{
				// Cleared in finally so the timer stops and the computer may sleep again whether
				// the pass returned or threw.
				_running = false;
				_timer.Stop();
				KeepAwake.Off();
			}

			// The wizard may have been closed while this ran; the state outlived it, the
			// controls don't.
			if (IsDisposed) return;
			ShowProgress();
			if (!signedIn && (problem == null || code != null))
			{
				// AyaNova 8 asks for the two-factor code, or didn't take the one typed: the next
				// press sends it.
				if (problem == null) _status.Set(NoticeKind.Plain, null, "AyaNova 8 signed the move out (the SuperUser signed in somewhere else), so it signs in again.");
				else _status.Set(NoticeKind.Warning, null, PageHelp.Plain(problem));
				ShowCode(true);
				Buttons();
				KeepOrder();
				_code.SelectAll();
				_code.Focus();
				return;
			}
			if (result != null) state.Report = result.Item1;
			if (result != null && store.WaitingCount == 0)
			{
				state.KeepCopy = false;
				Window.ShowPage(new DonePage(copy.WorkFolder, result.Item2), false);
				return;
			}

			// Files still wait, after a Stop or a failure: the working copy is kept for the next
			// pass, which reads them from it.
			state.KeepCopy = true;
			ShowCode(false);
			_status.Visible = false;
			_leaveOpen.Visible = false;
			_stop.Visible = false;
			string reason = problem != null ? PageHelp.Plain(problem)
				: export.Failure != null && !_stopPressed ? MoveReport.Reason(export.Failure) : null;
			_result.Set(NoticeKind.Warning,
				(_stopPressed ? "Stopped: " : "The file move stopped: ") + PageHelp.Count(store.WaitingCount, "file", "files") + " still to move",
				reason,
				"Close this for now. To move the rest, open AyaNova move again on this computer: it signs in again and carries on with them. "
				+ "The working copy of your AyaNova 7 database is kept until then.");
			SetButtons("", false, false);
			KeepOrder();
		}

		/// <summary>The bar and the count of files, from the running pass's counts.</summary>
		void ShowProgress()
		{
			// Nothing is counted before the pass starts (while the sign-in is checked); once it
			// has ended, the queue says how many are finished.
			bool moving = _running && ProgressForm.Current != null;
			int done = moving ? Math.Min(MoveToV8.FilesStarted(), _total) : _running ? 0 : _total - Window.State.Store.WaitingCount;
			_bar.Value = _total == 0 ? 0 : done * 1000 / _total;
			_what.Text = moving ? "Files: " + done.ToString("N0") + " of " + _total.ToString("N0") : "";
			if (moving && !_stopPressed) _status.Visible = false;
			_stop.Enabled = moving && !_stopPressed;
		}

		void Stop()
		{
			var current = ProgressForm.Current;
			if (!_running || current == null) return;
			// Stopping is cooperative: the engine checks KeepGoing and ends after the file it is
			// sending; what is finished is already saved in the queue.
			current.KeepGoing = false;
			_stopPressed = true;
			_stop.Enabled = false;
			_status.Set(NoticeKind.Plain, null, "Stopping after the file being sent now...");
			KeepOrder();
		}
	}
}
