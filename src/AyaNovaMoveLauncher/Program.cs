using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace AyaNovaMoveLauncher
{
    // AyaNovaMove.exe is the file the user downloaded and runs, but it's only a launcher: the program
    // is embedded compressed, and is unpacked here into the user's own profile, in a per-version folder.
    // Run with no arguments (or with --window) it opens the GUI; everything else
    // goes to the console.
    internal static class Program
    {
        /// <summary>
        /// With a buffer of two, a return of 1 means this process is the only one attached to its
        /// console, i.e. Windows created the console for it rather than inheriting a terminal's.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern uint GetConsoleProcessList(uint[] processList, uint count);
        [DllImport("kernel32.dll")] private static extern bool FreeConsole();

        [STAThread]
        private static int Main(string[] args)
        {
            bool gui = args.Length == 0 || args[0] == "--window";          // a double-click, or an explicit --window
            bool ownConsole = false;
            // Any failure of the call leaves ownConsole false, so the console is kept and the
            // child may show one.
            try { ownConsole = GetConsoleProcessList(new uint[2], 2) == 1; } catch { }
            if (gui && ownConsole) FreeConsole();   // a double-click allocated a console of its own: give it back so the window owns no console at all

            string root;
            try { root = Unpack(); }
            catch (Exception ex)
            {
                string msg = "AyaNova move couldn't unpack itself into " + ProgramRoot + ": " + ex.Message
                             + "\r\n\r\nCheck there is free disk space, then try again.";
                if (gui) MessageBox.Show(msg, "AyaNova move", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else Console.Error.WriteLine(msg);
                return 1;
            }

            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(root, "AyaNovaMove.exe"), Quote(args));
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Environment.CurrentDirectory;          // so relative paths keep resolving from where the launcher was run
            psi.CreateNoWindow = gui && ownConsole;                       // no console flash for the GUI path; console runs get to write to one
            using (Process p = Process.Start(psi))
            {
                // The GUI path returns at once without waiting for the child's exit code.
                if (gui) return 0;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static string ProgramRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AyaNovaMove", "program"); }
        }

        /// <summary>Extract the embedded program into %LOCALAPPDATA%\AyaNovaMove\program\&lt;hash-of-the-program&gt; (if not already there), tidy up other versions' folders, and return the version folder.</summary>
        private static string Unpack()
        {
            byte[] zip;
            using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("program.zip"))
            using (MemoryStream ms = new MemoryStream())
            {
                if (s == null) throw new InvalidOperationException("the program is missing from this file (a bad download?)");
                s.CopyTo(ms);
                zip = ms.ToArray();
            }

            string stamp;
            using (SHA256 sha = SHA256.Create())
                stamp = string.Concat(sha.ComputeHash(zip).Take(8).Select(b => b.ToString("x2")));   // changes whenever the embedded program does

            string root = ProgramRoot;
            string dir = Path.Combine(root, stamp);
            if (File.Exists(Path.Combine(dir, "unpacked.txt"))) return dir;                          // already unpacked this version

            Directory.CreateDirectory(root);
            // Staging under a name carrying this process's id keeps two launchers unpacking the
            // same version at once from extracting into the same folder.
            string staging = dir + ".unpacking-" + Process.GetCurrentProcess().Id;
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read)) archive.ExtractToDirectory(staging);
            // The marker is written last inside staging, so a version folder holding unpacked.txt
            // was fully extracted; a folder without it is treated as incomplete.
            File.WriteAllText(Path.Combine(staging, "unpacked.txt"), "Unpacked by AyaNovaMove.exe " + DateTime.Now.ToString("s") + "\r\n", Encoding.UTF8);
            if (Directory.Exists(dir) && !File.Exists(Path.Combine(dir, "unpacked.txt"))) Directory.Delete(dir, true);   // tidying up an aborted earlier attempt
            // The move publishes the finished folder in one step; the marker check above never
            // sees a half-extracted version. Where another launcher published this version
            // meanwhile, its folder is used and this staging dropped.
            try { Directory.Move(staging, dir); }
            catch (IOException) when (File.Exists(Path.Combine(dir, "unpacked.txt"))) { Directory.Delete(staging, true); }

            // Deletion failures are swallowed, so a folder whose files are still held open by
            // another running copy simply survives until a later launch; so does the staging
            // folder of another launcher still extracting.
            foreach (string other in Directory.GetDirectories(root))                                // other versions' folders, once they're no longer in use
                if (!string.Equals(other, dir, StringComparison.OrdinalIgnoreCase) && !StillUnpacking(other)) { try { Directory.Delete(other, true); } catch { } }
            return dir;
        }

        /// <summary>Whether a folder is another launcher's staging folder (named with its process id) and that launcher still runs.</summary>
        private static bool StillUnpacking(string folder)
        {
            string name = Path.GetFileName(folder);
            int id, at = name.IndexOf(".unpacking-", StringComparison.Ordinal);
            if (at < 0 || !int.TryParse(name.Substring(at + ".unpacking-".Length), out id)) return false;
            try { using (Process.GetProcessById(id)) return true; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>Windows' rules for turning an argument list into a command line.</summary>
        private static string Quote(string[] args)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string a in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                // An empty argument falls through to be quoted, producing "" so it still counts as
                // an argument.
                if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) { sb.Append(a); continue; }
                sb.Append('"');
                int backslashes = 0;
                foreach (char c in a)
                {
                    if (c == '\\') { backslashes++; continue; }
                    // Backslashes before a quote are doubled and one more escapes the quote, e.g.
                    // a\"b becomes "a\\\"b".
                    if (c == '"') sb.Append('\\', backslashes * 2 + 1);
                    else sb.Append('\\', backslashes);
                    backslashes = 0;
                    sb.Append(c);
                }
                // Trailing backslashes are doubled so they don't escape the closing quote, e.g.
                // C:\dir\ becomes "C:\dir\\".
                sb.Append('\\', backslashes * 2);
                sb.Append('"');
            }
            return sb.ToString();
        }
    }
}
