using System;
using System.Drawing;
using System.Windows.Forms;

namespace AyaNovaMove.UI
{
	/// <summary>
	/// Third step: the AyaNova 8 to move to, and the SuperUser sign-in to it, with the two-factor
	/// code and the new password when AyaNova 8 asks for them. Next goes on to the move itself.
	/// </summary>
	internal class WherePage : StepPage
	{
		internal const string CodeHelp = "Two-factor sign-in is on: type the 6-digit code from your authenticator app.";

		readonly EnterBox _address, _login, _password, _code, _newPassword, _again;
		readonly Label _codeLabel, _newLabel, _againLabel;
		readonly Label _codeText, _newText, _newProblem;
		readonly Notice _erase;
		readonly Notice _status;
		// The sign-in under way, and the step its last answer asked for; null until an answer
		// came.
		V8SignIn _signIn;
		V8SignIn.Step? _step;
		bool _working;

		/// <summary>A one-line box that tells its page when Enter is pressed in it.</summary>
		public class EnterBox : TextBox
		{
			public event EventHandler EnterPressed;

			public EnterBox()
			{
				Width = 220;
				Font = Theme.Body;
				Anchor = AnchorStyles.Left;
				Margin = new Padding(0, 3, 10, 3);
			}

			protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
			{
				// Taken before the window's default button sees it, so the page decides what
				// Enter does.
				if (keyData == Keys.Enter && EnterPressed != null)
				{
					EnterPressed(this, EventArgs.Empty);
					return true;
				}
				return base.ProcessCmdKey(ref msg, keyData);
			}
		}

		/// <summary>Two columns of field names and their boxes.</summary>
		internal static TableLayoutPanel Fields()
		{
			var form = new TableLayoutPanel
			{
				ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Margin = new Padding(0, 0, 0, 10), BackColor = Theme.Window, Tag = "natural",
			};
			form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			return form;
		}

		internal static Label FieldLabel(string text)
		{
			return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, MinimumSize = new Size(110, 0), Margin = new Padding(0, 6, 12, 6), UseMnemonic = false };
		}

		public WherePage()
		{
			StepIndex = 2;
			AddHeading("Where to: your AyaNova 8");
			var intro = AddText("Type the address you open AyaNova 8 at in your web browser, and sign in as its SuperUser.");

			var form = Fields();
			_address = new EnterBox { Width = 340 };
			_login = new EnterBox { Text = V8SignIn.DefaultLogin };
			_password = new EnterBox { UseSystemPasswordChar = true };
			_codeLabel = FieldLabel("Code");
			_code = new EnterBox { Width = 120, MaxLength = 8 };
			_newLabel = FieldLabel("New password");
			_newPassword = new EnterBox { UseSystemPasswordChar = true };
			_againLabel = FieldLabel("Type it again");
			_again = new EnterBox { UseSystemPasswordChar = true };
			form.Controls.AddRange(new Control[] { FieldLabel("Web address"), _address, FieldLabel("Login name"), _login,
				FieldLabel("Password"), _password, _codeLabel, _code, _newLabel, _newPassword, _againLabel, _again });
			Body.Controls.Add(form);

			_codeText = AddText(CodeHelp, true, false);
			_newText = AddText("This AyaNova 8's SuperUser still has the password it started with: choose a new one, " + V8SignIn.PasswordRule + ". You sign in to AyaNova 8 with it from now on.", true, false);
			_newProblem = AddText("", true, false);
			_newProblem.ForeColor = Theme.WarnText;
			_status = AddNotice();
			_erase = AddNotice();
			_erase.Set(NoticeKind.Warning, "The move erases what's in this AyaNova 8 now",
				"Everything already in it is deleted before your AyaNova 7 records go in. Move into a new AyaNova 8, or one whose data you don't need.");

			Order = new Control[] { intro, form, _codeText, _newText, _newProblem, _status, _erase };
			ShowCode(false);
			ShowNewPassword(false);
			KeepOrder();
			// A changed address, login or password drops any half-finished sign-in, so the next
			// press starts again from Reach and SignIn.
			foreach (var box in new[] { _address, _login, _password })
				box.TextChanged += (s, e) => { _signIn = null; _step = null; ShowCode(false); ShowNewPassword(false); Buttons(); };
			_code.TextChanged += (s, e) => Buttons();
			_newPassword.TextChanged += (s, e) => CheckNewPassword();
			_again.TextChanged += (s, e) => CheckNewPassword();
			foreach (var box in new[] { _address, _login, _password, _code, _newPassword, _again })
				box.EnterPressed += (s, e) => NextPressed();
			Buttons();
		}

		void ShowCode(bool show)
		{
			_codeLabel.Visible = _code.Visible = _codeText.Visible = show;
			if (!show) _code.Text = "";
		}

		void ShowNewPassword(bool show)
		{
			_newLabel.Visible = _newPassword.Visible = _againLabel.Visible = _again.Visible = _newText.Visible = show;
			if (!show) { _newPassword.Text = ""; _again.Text = ""; }
			_newProblem.Visible = false;
		}

		/// <summary>The new password checked as it is typed; the second box counts once something is in it.</summary>
		void CheckNewPassword()
		{
			string problem = null;
			if (_signIn != null && _newPassword.Visible && _newPassword.Text.Length > 0)
				problem = V8SignIn.CheckNewPassword(_signIn.Login, _newPassword.Text, _again.Text.Length == 0 ? null : _again.Text, _signIn.Host);
			_newProblem.Text = problem ?? "";
			_newProblem.Visible = problem != null;
			// What a press said about the earlier entry no longer applies.
			_status.Visible = false;
			Buttons();
			KeepOrder();
		}

		bool Ready()
		{
			// The code and the new password are required only while their boxes are shown, after
			// AyaNova 8 asked for them.
			return _address.Text.Trim().Length > 0 && _login.Text.Trim().Length > 0 && _password.Text.Length > 0
				&& (!_code.Visible || _code.Text.Trim().Length > 0)
				&& (!_newPassword.Visible || (_newPassword.Text.Length > 0 && _again.Text.Length > 0));
		}

		void Buttons()
		{
			SetButtons("Sign in and move", Ready() && !_working, !_working);
		}

		public override void Entered()
		{
			Buttons();
			var first = _address.Text.Length == 0 ? _address : _password;
			if (IsHandleCreated) BeginInvoke(new Action(() => first.Focus()));
		}

		public override async void NextPressed()
		{
			// Guards against a second press (Enter or button) while a sign-in is already running.
			if (_working || !Ready()) return;
			_working = true;
			Cursor = Cursors.WaitCursor;
			_status.Set(NoticeKind.Plain, null, _step == null ? "Connecting to AyaNova 8..." : "Signing in...");
			Buttons();
			KeepOrder();

			// Field values are copied here because the work below runs on the engine thread and
			// must not touch controls.
			var address = _address.Text;
			var login = _login.Text;
			var password = _password.Text;
			var code = _code.Text;
			var newPassword = _newPassword.Text;
			var again = _again.Text;
			var signIn = _signIn;
			var step = _step;
			var kind = TargetKind.Unknown;
			try
			{
				step = await EngineThread.Instance.Run(() =>
				{
					if (step == null)
					{
						signIn = V8SignIn.Reach(address);
						step = signIn.SignIn(login, password);
					}
					else if (step == V8SignIn.Step.NeedsCode) step = signIn.EnterCode(code);
					else if (step == V8SignIn.Step.NeedsNewPassword) step = signIn.SetNewPassword(newPassword, again);
					// Signed in before and back here after a move that stopped: the sign-in is
					// made again only when AyaNova 8 has dropped it.
					else if (!signIn.StillSignedIn()) step = signIn.SignInAgain();
					if (step == V8SignIn.Step.SignedIn) kind = signIn.Finish();
					return step.Value;
				});
			}
			catch (Exception ex)
			{
				_working = false;
				Cursor = Cursors.Default;
				// The page may have been left while the work ran; then nothing is updated.
				if (IsDisposed) return;
				// The sign-in keeps the last step that was answered, so a rejected code or new
				// password is simply typed again, and a failed first sign-in starts over.
				_signIn = signIn;
				_step = step;
				_status.Set(NoticeKind.Warning, null, PageHelp.Plain(ex));
				// A refused new password is said here; the same words under its box would
				// repeat it.
				_newProblem.Visible = false;
				Buttons();
				KeepOrder();
				return;
			}
			_working = false;
			Cursor = Cursors.Default;
			if (IsDisposed) return;
			_signIn = signIn;
			_step = step;
			_status.Visible = false;
			// Only the boxes for what AyaNova 8 asks next are shown.
			ShowCode(step == V8SignIn.Step.NeedsCode);
			ShowNewPassword(step == V8SignIn.Step.NeedsNewPassword);
			Buttons();
			KeepOrder();
			if (step == V8SignIn.Step.NeedsCode) { _code.Focus(); return; }
			if (step == V8SignIn.Step.NeedsNewPassword) { _newPassword.Focus(); return; }
			Window.State.SetSignIn(signIn, kind);
			Window.ShowPage(new RecordsPage(), true);
		}
	}
}
