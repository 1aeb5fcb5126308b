/*
 * Resumes an earlier move whose records are in AyaNova 8 but whose files were not all sent.
 * FindWaiting picks a move folder that still has unfinished files, and the constructor loads its
 * FileQueueStore and shows how much remains. NextPressed signs in as the default login on
 * EngineThread and then calls MoveToV8.Resume. If the server asks for a code, the half-finished
 * V8SignIn is kept in _signIn and the next press sends the code instead of the password. On
 * success the results go into Window.State with FilesOnly and KeepCopy set, and FilesPage is
 * shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AyaNova.PlugIn.V8;

namespace AyaNovaMove.UI
{
	internal class ComingBackPage : StepPage
	{
		readonly string _folderArg;
		readonly string _moveFolder;
		readonly FileQueueStore _store;
		readonly Notice _move;
		readonly Notice _status;
		readonly Notice _newMove;
		readonly WherePage.EnterBox _password, _code;
		readonly Label _codeText, _codeLabel;
		readonly LinkLabel _startNew;
		/// <summary>
		/// A sign-in that is waiting for a code. Null means the next press starts a new sign-in
		/// from the password.
		/// </summary>
		V8SignIn _signIn;
		/// <summary>
		/// This is true while work is out on the engine thread. It blocks a second press and the
		/// "Start a new move" link.
		/// </summary>
		bool _working;

		/// <summary>The newest move folder that still has files that aren't finished.</summary>
		public static string FindWaiting()
		{
			try
			{
				var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AyaNovaMove");
				if (!Directory.Exists(root)) return null;
				// Folder names are compared ordinally in descending order, so the first folder
				// checked is the one whose name sorts last.
				foreach (var dir in Directory.GetDirectories(root).OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal))
				{
					if (!FileQueueStore.Exists(dir)) continue;
					FileQueueStore st;
					try { st = FileQueueStore.Load(dir); }
					catch { continue; }   // a damaged store: an older move may still have files waiting
					// The first folder with any unfinished file is returned, and older folders are
					// not looked at.
					if (st.Data.Files.Any(f => !st.IsFinished(f.N))) return dir;
				}
			}
			catch { }
			// Any failure while listing the folders falls through to null, the same result as
			// nothing waiting.
			return null;
		}

		public ComingBackPage(string folderArg, string moveFolder)
		{
			StepIndex = 5;
			_folderArg = folderArg;
			_moveFolder = moveFolder;
			_store = FileQueueStore.Load(moveFolder);

			AddHeading("Welcome back: files are still waiting");
			_move = AddNotice();
			// These are the files not yet finished; their count and total size make up the summary
			// line.
			var left = _store.Data.Files.Where(f => !_store.IsFinished(f.N)).ToList();
			string target;
			try { target = new Uri(_store.Data.Server.Contains("://") ? _store.Data.Server : "https://" + _store.Data.Server).Host; }
			catch (UriFormatException) { target = _store.Data.Server; }
			_move.Set(NoticeKind.Plain, "Your move of " + _store.Data.Created.ToString("d MMM yyyy, HH:mm") + ", to " + target,
				"Records moved. Files: " + left.Count.ToString("N0") + " of " + _store.Data.Files.Count.ToString("N0") + " still to move (" + Scan.Size(left.Sum(f => f.Size)) + ").");

			var form = WherePage.Fields();
			form.Controls.Add(WherePage.FieldLabel("Login name"), 0, 0);
			// The login name is fixed text, because NextPressed always signs in with
			// V8SignIn.DefaultLogin.
			form.Controls.Add(new Label { Text = "superuser", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6) }, 1, 0);
			form.Controls.Add(WherePage.FieldLabel("Password"), 0, 1);
			_password = new WherePage.EnterBox { UseSystemPasswordChar = true };
			form.Controls.Add(_password, 1, 1);
			_codeLabel = WherePage.FieldLabel("Code");
			_code = new WherePage.EnterBox { Width = 120, MaxLength = 8 };
			form.Controls.Add(_codeLabel, 0, 2);
			form.Controls.Add(_code, 1, 2);
			Body.Controls.Add(form);

			_codeText = AddText("", true, false);
			var note = AddText("Before it starts, AyaNova move checks it's the same AyaNova 8 and that the moved records are still there.", true, true);
			_status = AddNotice();
			_newMove = AddNotice();
			_newMove.Set(NoticeKind.Plain, null, "Want to move everything again instead? It erases AyaNova 8 again first.");
			_startNew = new LinkLabel
			{
				Text = "Start a new move", AutoSize = true, Margin = new Padding(0, 0, 0, 10),
				LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark, Tag = "natural",
			};
			_startNew.LinkClicked += (s, e) => { if (!_working) Window.ShowPage(new FindPage(_folderArg), false); };
			Body.Controls.Add(_startNew);

			Order = new Control[] { _move, form, _codeText, note, _status, _newMove, _startNew };
			ShowCode(false);
			KeepOrder();
			// Editing the password throws away a pending code step and clears the code field, so
			// the next press signs in again from scratch.
			_password.TextChanged += (s, e) => { _signIn = null; ShowCode(false); Buttons(); };
			_code.TextChanged += (s, e) => Buttons();
			_password.EnterPressed += (s, e) => NextPressed();
			_code.EnterPressed += (s, e) => NextPressed();
			Buttons();
		}

		void ShowCode(bool show)
		{
			_codeLabel.Visible = _code.Visible = show;
			_codeText.Visible = show;
			_codeText.Text = show ? WherePage.CodeHelp : "";
			// Hiding the field also empties it, so an old code is never sent after a new sign-in
			// starts.
			if (!show) _code.Text = "";
		}

		void Buttons()
		{
			// A password is always required. A non-blank code is required only while the code
			// field is visible.
			bool go = _password.Text.Length > 0 && (!_code.Visible || _code.Text.Trim().Length > 0);
			SetButtons("Move the files", go && !_working);
		}

		public override void Entered()
		{
			Buttons();
			// Focus is deferred with BeginInvoke, which needs a window handle. Before the handle
			// exists, FocusOnce waits for HandleCreated and then unsubscribes itself so it runs
			// once.
			if (IsHandleCreated) BeginInvoke(new Action(() => _password.Focus())); else HandleCreated += FocusOnce;
		}

		void FocusOnce(object sender, EventArgs e)
		{
			HandleCreated -= FocusOnce;
			BeginInvoke(new Action(() => _password.Focus()));
		}

		public override async void NextPressed()
		{
			if (_working || _password.Text.Length == 0) return;
			_working = true;
			Cursor = Cursors.WaitCursor;
			_status.Set(NoticeKind.Plain, null, _signIn == null ? "Connecting to AyaNova 8..." : "Checking the code...");
			Buttons();
			KeepOrder();

			// Control texts and fields are copied into locals on the UI thread, because the lambda
			// below runs on the engine thread and must not touch controls.
			var password = _password.Text;
			var code = _code.Text;
			var folderArg = _folderArg;
			var folder = _moveFolder;
			var store = _store;
			var signIn = _signIn;
			Tuple<V8SignIn, TargetKind, WorkingCopy, V8> result = null;
			bool needsCode = false;
			try
			{
				result = await EngineThread.Instance.Run(() =>
				{
					V8SignIn.Step step;
					// With no pending sign-in, the server is reached and the password is sent.
					// Otherwise the same V8SignIn receives the code.
					if (signIn == null)
					{
						signIn = V8SignIn.Reach(store.Data.Server);
						step = signIn.SignIn(V8SignIn.DefaultLogin, password);
					}
					else
					{
						step = signIn.EnterCode(code);
					}
					if (step == V8SignIn.Step.NeedsCode)
						return Tuple.Create(signIn, TargetKind.Unknown, (WorkingCopy)null, (V8)null);
					TargetKind kind;
					WorkingCopy copy;
					var export = MoveToV8.Resume(signIn, step, store, folder, folderArg, out kind, out copy);
					return Tuple.Create(signIn, kind, copy, export);
				});
				needsCode = result.Item3 == null;
			}
			catch (Exception ex)
			{
				_working = false;
				Cursor = Cursors.Default;
				// The page may have been replaced or closed while the work ran, so nothing more is
				// done on it.
				if (IsDisposed) return;
				_status.Set(NoticeKind.Warning, null, PageHelp.Plain(ex));
				// signIn is the captured local, which is already set once Reach succeeded inside
				// the lambda. The code is selected for retyping only when the failure happened at
				// the code step.
				if (signIn != null && _code.Visible) { _code.SelectAll(); _code.Focus(); }
				Buttons();
				KeepOrder();
				return;
			}
			_working = false;
			Cursor = Cursors.Default;
			if (IsDisposed) return;

			if (needsCode)
			{
				// The sign-in is kept so the next press calls EnterCode on it instead of signing
				// in again.
				_signIn = result.Item1;
				_status.Visible = false;
				ShowCode(true);
				Buttons();
				KeepOrder();
				_code.Focus();
				return;
			}
			var st = Window.State;
			// The sign-in, working copy, store and export are handed to the shared state for
			// FilesPage. FilesOnly marks that the records were moved in the earlier run.
			st.SetSignIn(result.Item1, result.Item2);
			st.Copy = result.Item3;
			st.Store = store;
			st.Export = result.Item4;
			st.FilesOnly = true;
			st.KeepCopy = true;
			Window.ShowPage(new FilesPage(), false);
		}
	}
}
