/*
 * Runs the files pass of an earlier move from the command line, without the window, and turns each
 * outcome into an exit code. RunConsole wraps Resume: a NeedsInputException prints its message and
 * returns its own code, and anything else prints in plain words and returns 1. Resume checks the
 * arguments, the file queue in the working folder, the password and AyaNova 7's settings before
 * signing in. It then resumes the move, sends the waiting files while printing progress, and
 * reports what was moved and whether the working copy was removed.
 */
using System;
using System.IO;
using AyaNova.PlugIn.V8;

namespace AyaNovaMove.UI
{
	static partial class Program
	{
		// Exit codes besides 0 (the files pass finished) and 1 (it failed or stopped): one for each
		// thing the command line has to say.
		const int UsageCode = 2, PasswordCode = 3, CodeCode = 4, V7Code = 5, NoQueueCode = 6;

		/// <summary>
		/// Printed to standard error with exit code 2 whenever the arguments don't fit this shape.
		/// </summary>
		const string Usage =
			"AyaNova move, without the window: carries on with the files a move left waiting.\r\n" +
			"  AyaNovaMove.exe --resume <working folder> [--password PW] [--code CODE] [--v7 <folder or config.txt>]\r\n" +
			"    --password  the AyaNova 8 SuperUser password (needed)\r\n" +
			"    --code      the 6-digit code from your authenticator app, when two-factor sign-in is on\r\n" +
			"    --v7        AyaNova 7's folder or its config.txt, when it isn't in the usual folders\r\n" +
			"Ends with 0 when the files are done, 1 when the move failed or stopped, 2 for this usage, 3 when the password\r\n" +
			"is needed, 4 when the code is needed, 5 when AyaNova 7's config.txt isn't found, 6 when no files wait in that folder.";

		/// <summary>The command line: --resume does what the window's coming-back and files pages do. Returns the exit code.</summary>
		static int RunConsole(string[] args)
		{
			try
			{
				return Resume(args);
			}
			catch (NeedsInputException ex)
			{
				Console.Error.WriteLine(ex.Message);
				return ex.ExitCode;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(PageHelp.Plain(ex));
				return 1;
			}
		}

		static int Resume(string[] args)
		{
			// --resume and its folder, then options in pairs.
			if (args.Length < 2 || args[0] != "--resume" || args.Length % 2 != 0) throw new NeedsInputException(UsageCode, Usage);
			// Options may come in any order and repeat, with the last one winning. For example,
			// "--resume C:\Move --password pw" is four arguments, one pair after the folder; any
			// unknown option gives the usage.
			string password = null, code = null, v7 = null;
			for (int i = 2; i < args.Length; i += 2)
			{
				if (args[i] == "--password") password = args[i + 1];
				else if (args[i] == "--code") code = args[i + 1];
				else if (args[i] == "--v7") v7 = args[i + 1];
				else throw new NeedsInputException(UsageCode, Usage);
			}
			// Made absolute so the messages name the full folder.
			var folder = Path.GetFullPath(args[1]);
			if (!FileQueueStore.Exists(folder))
				throw new NeedsInputException(NoQueueCode, "No files are waiting in " + folder + ": it has no file queue of a move. Give the working folder of the move, the one its reports are in.");
			var store = FileQueueStore.Load(folder);
			int waiting = store.WaitingCount;
			// With nothing waiting the run ends at 0 before a password is asked for, so a finished
			// move needs no sign-in.
			if (waiting == 0)
			{
				Console.WriteLine("All the files of this move were moved already: nothing is waiting.");
				return 0;
			}
			if (string.IsNullOrEmpty(password))
				throw new NeedsInputException(PasswordCode, "Add the AyaNova 8 SuperUser password: --password <password>.");
			// Checked before signing in, which would sign the SuperUser out of a web browser for
			// nothing.
			if (V7Config.FindConfigFile(v7) == null)
				throw new NeedsInputException(V7Code, "Couldn't find AyaNova 7's settings (config.txt)" + (v7 == null ? " in its usual folders" : " at " + v7)
					+ "; the files are read through them. Add --v7 <AyaNova 7's folder, or its config.txt>.");

			Console.WriteLine("Signing in to " + store.Data.Server + " as superuser...");
			var signIn = V8SignIn.Reach(store.Data.Server);
			var step = signIn.SignIn(V8SignIn.DefaultLogin, password);
			// The code is used only when the server asks for it; a --code given otherwise is
			// ignored.
			if (step == V8SignIn.Step.NeedsCode)
			{
				if (string.IsNullOrEmpty(code))
					throw new NeedsInputException(CodeCode, "Two-factor sign-in is on: add the 6-digit code from your authenticator app, --code <code>.");
				step = signIn.EnterCode(code);
			}
			Console.WriteLine("Checking it's the same AyaNova 8, and reopening the working copy...");
			TargetKind kind;
			WorkingCopy copy;
			// Resume hands back the target kind and the reopened working copy through out
			// parameters, and FinishFiles needs both.
			var export = MoveToV8.Resume(signIn, step, store, folder, v7, out kind, out copy);
			Console.WriteLine("Moving " + PageHelp.Count(waiting, "file", "files") + "...");
			string discardProblem;
			MoveReport report;
			// The count last printed; the timer compares with it, so an unchanged count prints
			// nothing.
			int shown = 0;
			// A progress line every few seconds while the count moves.
			using (new System.Threading.Timer(delegate
			{
				// Runs on a timer thread every 3 seconds after a first 3-second wait, and prints
				// only while a progress form is current.
				int started = MoveToV8.FilesStarted();
				if (ProgressForm.Current == null || started == shown) return;
				shown = started;
				Console.WriteLine("  " + started.ToString("N0") + " of " + waiting.ToString("N0"));
			}, null, 3000, 3000))
				report = MoveToV8.FinishFiles(export, store, copy, kind, out discardProblem);

			// Files still waiting after FinishFiles mean the pass stopped: the exit code is 1, and
			// running the same command carries on from there.
			if (store.WaitingCount > 0)
			{
				Console.WriteLine("The file move stopped: " + MoveReport.Reason(export.Failure));
				Console.WriteLine(PageHelp.Count(store.WaitingCount, "file", "files") + " still to move: run the same command again to carry on. The working copy is kept until then.");
				Console.WriteLine("The report: " + report.NotMovedFile);
				return 1;
			}
			// Files set aside as not moved still count as done: the exit code is 0 and the report
			// lists them.
			Console.WriteLine(report.NotMovedCount == 0 ? "All the waiting files were moved."
				: PageHelp.Count(report.NotMovedCount, "file", "files") + " couldn't be moved: see " + report.NotMovedFile);
			Console.WriteLine(discardProblem == null ? "The working copy of the AyaNova 7 database was deleted."
				: "The working copy of the AyaNova 7 database couldn't be deleted (" + discardProblem + "); you can delete it yourself.");
			Console.WriteLine("The reports are in " + folder);
			return 0;
		}
	}
}
