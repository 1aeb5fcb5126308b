using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using System.Data.SqlClient;

namespace AyaNovaMove
{
    /// <summary>
    /// Finds the AyaNova Firebird database file from its Dbase setting and copies
    /// it where nothing else holds it while the move runs.  FileShare.Read allows
    /// the copy while AyaNova still has the live file open (it opens with read
    /// sharing but no write sharing), and another process's write lock blocks us
    /// rather than letting us copy a file it's changing.
    /// </summary>
    public static class DatabaseCopy
    {
        private const string CopyDbPrefix = "AyaNova_MoveCopy_";

        public static string NewWorkFolder()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AyaNovaMove",
                DateTime.Now.ToString("yyyy-MM-dd_HHmmss"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string CopyFirebirdFile(string sourceFile, string workFolder)
        {
            if (!File.Exists(sourceFile))
                throw new FileNotFoundException(
                    "The AyaNova database file was not found: " + sourceFile,
                    sourceFile);

            string dest = Path.Combine(workFolder, Path.GetFileName(sourceFile));
            try
            {
                using (FileStream src = new FileStream(sourceFile, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                using (FileStream dst = new FileStream(dest, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                    src.CopyTo(dst, 1048576);
            }
            catch (IOException ex) when (!(ex is FileNotFoundException))
            {
                // A partial copy is removed so that a retry into the same folder doesn't fail on
                // CreateNew.
                if (File.Exists(dest)) File.Delete(dest);
                throw new ApplicationException(
                    "The AyaNova database is in use. Close AyaNova on this computer and try again." + Environment.NewLine +
                    "(" + ex.Message + ")", ex);
            }
            return dest;
        }

        /// <summary>
        /// A copy in a Firebird format older than ODS 11 (AyaNova 4 or earlier)
        /// is backed up and restored beside itself, then the converted file
        /// takes its place.
        /// </summary>
        public static void ConvertOldFirebirdFormat(string file, Action<string> log)
        {
            int ods = FirebirdOds(file);
            // 0 means the header couldn't be read as a Firebird header page; such a file is left
            // as it is rather than converted.
            if (ods == 0 || ods >= 11) return;

            log("The database is in an older Firebird format (AyaNova 4 or earlier): converting the copy...");
            string folder = Path.GetDirectoryName(file);
            string backupFile = Path.Combine(folder, "AYANOVA_OLDFORMAT.FBK");
            string convertedFile = Path.Combine(folder, "AYANOVA_CONVERTED.FDB");

            FbBackup backup = new FbBackup();
            backup.ConnectionString = "ServerType=1;User=SYSDBA;Password=masterkey;Dialect=3;DataBase=" + file;
            backup.Options = FbBackupFlags.IgnoreLimbo;
            backup.Verbose = true;
            backup.BackupFiles.Add(new FbBackupFile(backupFile, null));
            backup.ServiceOutput += (o, e) => { };
            backup.Execute();

            FbRestore restore = new FbRestore();
            restore.ConnectionString = "ServerType=1;User=SYSDBA;Password=masterkey;Dialect=3;DataBase=" + convertedFile;
            restore.Options = FbRestoreFlags.Create;
            restore.Verbose = true;
            restore.BackupFiles.Add(new FbBackupFile(backupFile, null));
            restore.ServiceOutput += (o, e) => { };
            restore.Execute();

            // The restore is checked by reading the new file's header, so a restore that produced
            // a file still below ODS 11 stops here before the copy is replaced.
            if (FirebirdOds(convertedFile) < 11)
                throw new MoveException("The copy of the older AyaNova database couldn't be converted to the current Firebird format.");

            // The original copy is deleted only after the converted file has passed the check
            // above; if anything throws earlier, the copy is still in place.
            File.Delete(backupFile);
            File.Delete(file);
            // The converted file takes the copy's name, so callers keep using the path they passed
            // in.
            File.Move(convertedFile, file);
        }

        /// <summary>
        /// Returns null when the Firebird server in the connection string is
        /// this computer (localhost by default, or a host name or IP that
        /// resolves to one of its own addresses); otherwise the message to show.
        /// </summary>
        public static string FirebirdServerElsewhere(string connectionString)
        {
            FbConnectionStringBuilder b = new FbConnectionStringBuilder(connectionString);
            // No data source in the Firebird connection string means the server is on this
            // computer.
            string host = string.IsNullOrWhiteSpace(b.DataSource) ? "localhost" : b.DataSource;
            return IsThisComputer(host) ? null
                : "AyaNova's database is on a Firebird server at " + host + ". " +
                  "Run the move tool on that computer (the one AyaNova was first installed on, where the database is), not on this one.";
        }

        /// <summary>
        /// For a database the server already serves: ask the server to back the
        /// database up and restore the backup as a fresh file in the work
        /// folder -- AyaNova can stay in use, and the original is never
        /// modified.
        /// </summary>
        public static string CopyFirebirdServer(string connectionString, string workFolder,
            Action<string> log)
        {
            FbConnectionStringBuilder b = new FbConnectionStringBuilder(connectionString);
            string host = string.IsNullOrWhiteSpace(b.DataSource) ? "localhost" : b.DataSource;

            string elsewhere = FirebirdServerElsewhere(connectionString);
            if (elsewhere != null) throw new MoveException(elsewhere);

            // Both files land in the work folder for the copied database.
            string backupFile = Path.Combine(workFolder, "AYANOVA.FBK");
            string workingFile = Path.Combine(workFolder, "AYANOVA.FDB");

            log("Asking the Firebird server at " + host + " for a backup (AyaNova can stay in use)...");
            try
            {
                FbBackup backup = new FbBackup();
                backup.ConnectionString = connectionString;
                backup.Options = FbBackupFlags.IgnoreLimbo;
                backup.Verbose = true;
                backup.BackupFiles.Add(new FbBackupFile(backupFile, null));
                backup.ServiceOutput += (o, e) => { };
                backup.Execute();
            }
            catch (FbException ex)
            {
                throw new MoveException(
                    "The Firebird server didn't make a backup of the AyaNova database: " + ex.Message.Trim() + Environment.NewLine +
                    "Check that the Firebird service is running and that the user and password in AyaNova's config.txt are right.", ex);
            }
            // The backup file is written by the server process, so a server on another computer
            // puts it on that computer's disk rather than here.
            if (!File.Exists(backupFile))
                throw new MoveException(
                    "The Firebird server said the backup worked but no file arrived at " + backupFile + ". " +
                    "Run the move tool on the computer that runs the Firebird server.");

            log("Restoring the backup as the working copy...");
            FbRestore restore = new FbRestore();
            // ServerType=1 runs the restore through the embedded engine in this process, so the
            // file is created directly in the work folder.
            restore.ConnectionString = "ServerType=1;User=SYSDBA;Password=masterkey;Dialect=3;DataBase=" + workingFile;
            restore.Options = FbRestoreFlags.Create;
            restore.Verbose = true;
            restore.BackupFiles.Add(new FbBackupFile(backupFile, null));
            restore.ServiceOutput += (o, e) => { };
            restore.Execute();
            // The working copy holds the same data, so the backup isn't needed once the restore
            // has finished.
            File.Delete(backupFile);   // the same data as the working copy itself

            return workingFile;
        }

        /// <summary>
        /// AyaNova's catalog database on SQL Server: back it up to a file in the
        /// server's data folder, then restore that backup into a database of
        /// its own (a unique name that never collides with the live one -- the
        /// server does both steps, AyaNova can stay in use).  The backup file
        /// is deleted once the restore has worked.
        /// </summary>
        public static string CopySqlServer(string connectionString, Action<string> log)
        {
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(connectionString);
            string catalog = string.IsNullOrWhiteSpace(b.InitialCatalog) ? "AyaNova" : b.InitialCatalog;

            string elsewhere = SqlServerElsewhere(connectionString);
            if (elsewhere != null) throw new MoveException(elsewhere);

            // The second-resolution timestamp gives each run its own name; two runs in the same
            // second would collide.
            string copyName = CopyDbPrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            SqlConnectionStringBuilder master = new SqlConnectionStringBuilder(connectionString);
            master.InitialCatalog = "master";
            string backupFile = null;
            try
            {
                using (SqlConnection cn = new SqlConnection(master.ConnectionString))
                {
                    cn.Open();
                    // The data folder: where the server's own database files go.
                    string dataFolder = Path.GetDirectoryName(
                        (string)Sql(cn, "SELECT physical_name FROM sys.master_files WHERE database_id = 1 AND file_id = 1", null).ExecuteScalar());
                    backupFile = Path.Combine(dataFolder, copyName + ".bak");

                    log("Asking SQL Server for a backup of " + catalog + " (AyaNova can stay in use)...");
                    // COPY_ONLY leaves the live database's own backup chain unchanged, and INIT
                    // overwrites any file already at that path.
                    Sql(cn, "BACKUP DATABASE " + Bracket(catalog) + " TO DISK = @f WITH COPY_ONLY, INIT", backupFile)
                        .ExecuteNonQuery();

                    // The copy's files go next to the server's own, under
                    // names taken from the copy's name.
                    System.Collections.Generic.List<string> moves = new System.Collections.Generic.List<string>();
                    using (SqlDataReader files = Sql(cn, "RESTORE FILELISTONLY FROM DISK = @f", backupFile).ExecuteReader())
                    {
                        int fileNumber = 0;
                        while (files.Read())
                        {
                            string logical = (string)files["LogicalName"];
                            bool isLog = string.Equals((string)files["Type"], "L", StringComparison.OrdinalIgnoreCase);
                            string to = Path.Combine(dataFolder,
                                copyName + (fileNumber++ == 0 ? "" : "_" + fileNumber) + (isLog ? "_log.ldf" : ".mdf"));
                            // Single quotes are doubled because these names are written into the
                            // RESTORE text as literals rather than passed as parameters.
                            moves.Add("MOVE N'" + logical.Replace("'", "''") + "' TO N'" + to.Replace("'", "''") + "'");
                        }
                    }

                    log("Restoring the backup as the working copy " + copyName + "...");
                    Sql(cn, "RESTORE DATABASE " + Bracket(copyName) +
                           " FROM DISK = @f WITH " + string.Join(", ", moves),
                        backupFile)
                        .ExecuteNonQuery();

                    try { File.Delete(backupFile); }
                    catch (Exception) { log("(The backup file " + backupFile + " couldn't be deleted; it can be deleted by hand.)"); }
                }
            }
            catch (SqlException ex)
            {
                // backupFile is set only after the data folder is found, so cleanup runs only once
                // the backup could have started; DropSqlCopy does nothing when no copy database
                // exists.
                if (backupFile != null)
                {
                    DropSqlCopy(connectionString, copyName, s => { });
                    try { File.Delete(backupFile); } catch (Exception) { }
                }
                throw new MoveException(
                    "SQL Server didn't make a copy of the AyaNova database: " + ex.Message.Trim() + Environment.NewLine +
                    "The login in AyaNova's config.txt needs permission to back up the AyaNova database and to create a database (the sa login has both).", ex);
            }
            return copyName;
        }

        /// <summary>
        /// The connection string for the working copy on the same SQL Server.
        /// </summary>
        public static string SqlCopyConnection(string connectionString, string copyName)
        {
            return new SqlConnectionStringBuilder(connectionString) { InitialCatalog = copyName }.ConnectionString;
        }

        /// <summary>
        /// Removes a working copy we made, if its name says it's ours
        /// (AyaNova_MoveCopy_ prefix).
        /// </summary>
        public static void DropSqlCopy(string connectionString, string copyName, Action<string> log)
        {
            // The prefix check keeps this from ever dropping a database that this tool didn't
            // name, such as the live catalog.
            if (!copyName.StartsWith(CopyDbPrefix)) return;
            try
            {
                // Pooled connections to the copy would otherwise keep it in use and block the
                // drop.
                SqlConnection.ClearAllPools();
                SqlConnectionStringBuilder master = new SqlConnectionStringBuilder(connectionString);
                master.InitialCatalog = "master";
                using (SqlConnection cn = new SqlConnection(master.ConnectionString))
                {
                    cn.Open();
                    // SINGLE_USER with ROLLBACK IMMEDIATE disconnects any other sessions first; it
                    // is applied only to an ONLINE database, because a copy left half-restored
                    // can't be altered but can still be dropped.
                    Sql(cn, "IF DB_ID(@f) IS NOT NULL BEGIN IF DATABASEPROPERTYEX(@f, 'Status') = 'ONLINE' ALTER DATABASE " +
                            Bracket(copyName) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE " + Bracket(copyName) + "; END", copyName)
                        .ExecuteNonQuery();
                }
                log("Removed the working copy database " + copyName + " from SQL Server.");
            }
            catch (Exception ex)
            {
                log("The working copy database " + copyName + " couldn't be removed (" + ex.Message.Trim() + "); it can be deleted in SQL Server Management Studio.");
            }
        }

        private static SqlCommand Sql(SqlConnection cn, string text, string f)
        {
            SqlCommand c = new SqlCommand(text, cn);
            // 0 means no timeout.
            c.CommandTimeout = 0;   // a backup of a large database can take minutes
            if (f != null) c.Parameters.AddWithValue("@f", f);
            return c;
        }
        /// <summary>
        /// A closing bracket is doubled so that a name containing "]" still yields a single quoted
        /// identifier.
        /// </summary>
        private static string Bracket(string name) { return "[" + name.Replace("]", "]]") + "]"; }

        /// <summary>
        /// Returns null when the SQL Server in the connection string is this
        /// computer (localhost/(local), this computer's name, or an address that
        /// resolves to one of its own); otherwise the message to show.
        /// </summary>
        public static string SqlServerElsewhere(string connectionString)
        {
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(connectionString);
            return IsThisComputer(SqlHost(b.DataSource)) ? null
                : "AyaNova's database is on the SQL Server at " + b.DataSource + ". " +
                  "Run the move tool on that computer (the one AyaNova was first installed on, where SQL Server is), not on this one.";
        }

        /// <summary>
        /// Whether the live file is currently held open for writing by another
        /// process.
        /// </summary>
        public static bool FirebirdFileInUse(string file)
        {
            try
            {
                // Read access with read sharing fails only when another process has opened the
                // file without read sharing, which is how a writer holds it.
                using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                return false;
            }
            catch (FileNotFoundException) { return false; }
            catch (IOException) { return true; }
        }

        /// <summary>
        /// The on-disk structure version of a Firebird file, read from its header
        /// page (page type 1, version word at byte 18 without its high flag bit);
        /// 0 when the file is too short or doesn't start with a header page.
        /// </summary>
        private static int FirebirdOds(string file)
        {
            byte[] header = new byte[20];
            // ReadWrite sharing lets the header be read even while a server holds the file open
            // for writing.
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // A file shorter than 20 bytes cannot hold the version word, so 0 is returned and
                // ConvertOldFirebirdFormat leaves it alone.
                if (fs.Read(header, 0, header.Length) < header.Length) return 0;
            }
            if (header[0] != 1) return 0;
            // The high bit of the version word is a flag, not part of the version, so it is masked
            // off before comparing with 11.
            return BitConverter.ToUInt16(header, 18) & 0x7FFF;
        }

        /// <summary>
        /// The server part of a SQL Server data source: "host", "host\instance",
        /// "host,port", "tcp:host,port", "lpc:instance" (shared memory on that
        /// host), ".", "(local)" or a local instance name.
        /// </summary>
        public static string SqlHost(string dataSource)
        {
            string d = (dataSource ?? "").Trim();
            int colon = d.IndexOf(':');
            // A colon at index 1 to 3 is read as a protocol prefix such as "tcp:" or "lpc:"; a
            // later colon is left alone.
            if (colon > 0 && colon < 4) d = d.Substring(colon + 1);     // protocol prefix
            // For "tcp:host\inst,1433" this leaves "host": the instance after the backslash and
            // the port after the comma are both dropped.
            d = d.TrimStart('\\').Split('\\', ',')[0].Trim();           // "np:\\host\pipe\...", instance, port
            // An empty data source, "." and "(local)" all name this computer.
            if (d == "" || d == "." || d.Equals("(local)", StringComparison.OrdinalIgnoreCase)) return "localhost";
            return d;
        }

        public static bool IsThisComputer(string host)
        {
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) return true;
            IPAddress[] theirs;
            try { theirs = Dns.GetHostAddresses(host); }
            catch (Exception) { return false; }
            var mine = new System.Collections.Generic.HashSet<IPAddress>(
                NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(u => u.Address));
            return theirs.Any(a => IPAddress.IsLoopback(a) || mine.Contains(a));
        }
    }

    public class MoveException : ApplicationException
    {
        public MoveException(string message) : base(message) { }
        public MoveException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// A question for the user rather than a failure, carrying the exit code
    /// to end with.
    /// </summary>
    public class NeedsInputException : MoveException
    {
        public int ExitCode { get; private set; }
        public NeedsInputException(int exitCode, string message) : base(message) { ExitCode = exitCode; }
    }
}
