/*
 * The first page of the move window: it locates AyaNova 7's config.txt, loads it, and decides
 * whether the move can start from this computer, showing the outcome in one notice. Entered and
 * both buttons all go through Look, which resets the page and then either stops at a warning or
 * keeps the loaded settings in _config. Next is enabled only while _config is set. Problem holds
 * the rules for whether the database can be copied from here. NextPressed hands the settings to
 * the shared move state, drops any working copy made on an earlier visit, and opens the scan page.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AyaNovaMove.UI
{
    /// <summary>
    /// First step: finds AyaNova 7's config.txt, says where its database is, and stops here
    /// when the move can't be done from this computer.
    /// </summary>
    internal class FindPage : StepPage
    {
        /// <summary>
        /// Given on the command line. Entered searches it for config.txt, and Look names it in the
        /// warning when none is found there.
        /// </summary>
        readonly string _folder;
        readonly Notice _status;
        readonly Button _choose;
        readonly Button _again;
        /// <summary>
        /// The config.txt last looked at; it stays set after a failed load or a Problem, so Check
        /// again retries the same file.
        /// </summary>
        string _file;
        /// <summary>
        /// Set only when the settings loaded and Problem found nothing; this alone enables Next.
        /// </summary>
        V7Config _config;

        /// <summary>folder is a folder or config.txt given on the command line, or null.</summary>
        public FindPage(string folder)
        {
            StepIndex = 0;
            _folder = folder;
            AddHeading("Find your AyaNova 7");
            Label intro = AddText("AyaNova move reads AyaNova 7's settings file, config.txt in its program folder, "
                + "to find the AyaNova 7 database. It moves a copy of the database; AyaNova 7 itself isn't changed.");
            _status = AddNotice();
            _choose = MakeButton("Choose the AyaNova folder...");
            _choose.Click += (s, e) => Choose();
            _again = MakeButton("Check again");
            // Check again rereads _file. The button is shown only on branches reached after a file
            // was found, so _file is never null here.
            _again.Click += (s, e) => Look(_file);
            AddRow(_choose, _again).Tag = "natural";
            Order = new Control[] { intro, _status, _choose.Parent };
            KeepOrder();
            // Next starts disabled until Look finds usable settings.
            SetButtons("Next", false, false);
        }

        public override void Entered()
        {
            // Looked at again on every visit, so coming Back after closing AyaNova 7 sees it closed.
            Look(_file ?? V7Config.FindConfigFile(_folder));
        }

        void Look(string file)
        {
            _file = file;
            // Cleared first, so every early return below leaves Next disabled.
            _config = null;
            _again.Visible = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                if (file == null)
                {
                    // Only the first usual folder is named in the message, whether or not it
                    // exists here.
                    string usual = V7Config.DefaultProgramFolders().FirstOrDefault();
                    _status.Set(NoticeKind.Warning, "AyaNova 7's settings weren't found",
                        !string.IsNullOrWhiteSpace(_folder) ? "There's no config.txt in " + _folder + "."
                            : "config.txt isn't in the usual AyaNova program folder" + (usual == null ? "." : ", " + usual + "."),
                        "Choose the folder AyaNova 7 runs from on this computer, the one with config.txt in it. "
                            + "If AyaNova 7 isn't installed on this computer, run AyaNova move on the one where it is.");
                    return;
                }

                V7Config config;
                // Any failure to load is shown in plain words and left for Check again, not
                // thrown.
                try { config = V7Config.Load(file); }
                catch (Exception ex)
                {
                    _status.Set(NoticeKind.Warning, "AyaNova 7's settings can't be read", PageHelp.Plain(ex));
                    _again.Visible = true;
                    return;
                }

                string problem = Problem(config);
                if (problem != null)
                {
                    _status.Set(NoticeKind.Warning, "The move can't go on from here", problem);
                    _status.AddSmall("Database: " + config.DescribeForPeople());
                    _status.AddSmall("Settings: " + file);
                    _again.Visible = true;
                    return;
                }
                _config = config;
                _status.Set(NoticeKind.Ok, "Found AyaNova 7", "Database: " + config.DescribeForPeople());
                _status.AddSmall("Settings: " + file);
                _status.AddSmall("Next makes a working copy of this database and shows what's in it.");
            }
            finally
            {
                Cursor = Cursors.Default;
                // Placed in finally so every return above still updates Next and the layout.
                SetButtons("Next", _config != null, false);
                KeepOrder();
            }
        }

        /// <summary>
        /// Why the move can't go on from this computer with these settings, in words for the
        /// customer; null when it can.
        /// </summary>
        internal static string Problem(V7Config config)
        {
            // Checked first: with a Data Portal the database is on another computer, so none of
            // the checks below apply.
            if (config.UsesDataPortal)
                return "AyaNova 7 here reaches its database through a Data Portal (" + config.DataPortalConnection
                    + "), so the database is on another computer. Run AyaNova move on the computer the Data Portal runs on.";
            try
            {
                // An embedded Firebird database is a single file on this computer; it must be
                // named, present and not in use before it can be copied.
                if (config.IsFirebirdEmbedded)
                {
                    string file = config.ConnectionValue("DataBase");
                    if (string.IsNullOrEmpty(file))
                        return "config.txt doesn't name the AyaNova 7 database file.";
                    if (!File.Exists(file))
                        return "The AyaNova 7 database file isn't there: " + file
                            + ". If AyaNova 7 works on this computer, its settings are in another folder: choose that one.";
                    if (DatabaseCopy.FirebirdFileInUse(file))
                        return "The AyaNova 7 database is in use. Close AyaNova 7 on this computer, then press Check again.";
                    return null;
                }
                // A Firebird or SQL Server database on a server is judged by DatabaseCopy from the
                // resolved connection string, and its answer is returned as it stands.
                if (config.IsFirebird)
                    return DatabaseCopy.FirebirdServerElsewhere(config.ConnectionStringResolved);
                if (config.IsSqlServer)
                    return DatabaseCopy.SqlServerElsewhere(config.ConnectionStringResolved);
            }
            catch (ArgumentException ex)
            {
                // The connection string builders throw this for a setting they don't know.
                return "The database connection in config.txt can't be read: " + ex.Message;
            }
            // Reached when the settings name none of the three kinds of database the move handles.
            return "config.txt doesn't say which kind of database AyaNova 7 uses, so AyaNova move can't copy it.";
        }

        void Choose()
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Choose config.txt in AyaNova 7's program folder",
                Filter = "AyaNova settings (config.txt)|config.txt",
                CheckFileExists = true
            })
            {
                // The dialog opens in the first usual folder that exists here, otherwise in its
                // own default.
                string usual = V7Config.DefaultProgramFolders().FirstOrDefault(Directory.Exists);
                if (usual != null) dialog.InitialDirectory = usual;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The chosen file goes through FindConfigFile before Look, the same as the
                // command-line folder does.
                Look(V7Config.FindConfigFile(dialog.FileName));
            }
        }

        public override void NextPressed()
        {
            // Without usable settings there is nothing to hand on.
            if (_config == null) return;
            MoveState state = Window.State;
            WorkingCopy old = state.Copy;
            if (old != null)
            {
                // Back here after a scan: that copy goes, so the scan page copies what is found
                // now. The engine thread takes work in order, so it is gone before the new copy.
                state.Copy = null;
                state.Scan = null;
                // Discarded on the engine thread, with its progress messages ignored.
                EngineThread.Instance.Run(() => old.Discard(s => { }));
            }
            state.Config = _config;
            Window.ShowPage(new ScanPage());
        }
    }
}
