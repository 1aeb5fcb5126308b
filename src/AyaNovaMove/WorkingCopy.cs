using System;
using System.Threading;
using FirebirdSql.Data.FirebirdClient;
using GARRATO.AyaNova.BLL;
using GARRATO.Profile;
using AyaNova.PlugIn.V8;

namespace AyaNovaMove {
    /// <summary>
    /// The working copy of the source, kept so applying can stop and start again without recopying
    /// the database: Reopen reconnects to the copy a previous run left.
    /// </summary>
    internal class WorkingCopy {
        public string WorkFolder { get; private set; }
        public string CopyFile { get; private set; }
        public string SqlCopy { get; private set; }
        public string SqlConnection { get; private set; }
        public AyaNovaConnectionSettings Settings { get; private set; }
        public V7Session Session { get; private set; }

        public static WorkingCopy Make(V7Config config, Action<string> log) {
            var copy = new WorkingCopy { WorkFolder = DatabaseCopy.NewWorkFolder() };
            try {
                if (config.IsSqlServer) {
                    // The catalog name is used only for the log line. "AyaNova" is just the text
                    // shown when the string names none.
                    var database = config.ConnectionValue("initial catalog") ?? config.ConnectionValue("Database") ?? "AyaNova";
                    log("Copying the SQL Server database " + database);
                    copy.SqlConnection = config.ConnectionStringResolved;
                    // SqlConnection is set before the copy exists, so Discard can drop the copy
                    // database through the original server's connection.
                    copy.SqlCopy = DatabaseCopy.CopySqlServer(config.ConnectionStringResolved, log);
                    log("Working copy: " + copy.SqlCopy + " (a separate database on the same SQL Server)");
                    copy.Settings = V7Session.SqlCopySettings(config, copy.SqlCopy);
                } else {
                    var source = config.ConnectionValue("DataBase");
                    log("Copying " + source);
                    // The copy is always opened as embedded Firebird, whether the source ran
                    // embedded or on a Firebird server.
                    copy.CopyFile = config.IsFirebirdEmbedded ? DatabaseCopy.CopyFirebirdFile(source, copy.WorkFolder)
                                                              : DatabaseCopy.CopyFirebirdServer(config.ConnectionStringResolved, copy.WorkFolder, log);
                    // A copied embedded file may be in an older on-disk format the embedded provider
                    // refuses, so it is updated in place before anything else opens it.
                    if (config.IsFirebirdEmbedded)
                        DatabaseCopy.ConvertOldFirebirdFormat(copy.CopyFile, log);
                    log("Working copy: " + copy.CopyFile);
                    copy.Settings = V7Session.FirebirdEmbeddedCopySettings(config, copy.CopyFile);
                }
                copy.Session = new V7Session(copy.Settings, log);
                copy.Session.Open();
                var rights = GARRATO.AyaNova.BLL.AyaBizUtils.Right(GARRATO.AyaNova.BLL.RootObjectTypes.ServerMove);
                // This check runs after Open, because Right reads from the logged-in business
                // objects. The value 2 is what this build of them returns for ServerMove.
                if (rights != 2) throw new ApplicationException("Internal error: the business objects are not the move tool build (rights " + rights + ").");
            } catch {
                // A copy with no session open is of no use.
                copy.Discard(log);
                throw;
            }
            return copy;
        }

        /// <summary>Reconnects to the copy that the file queue says exists, the way the previous run left it.</summary>
        public static WorkingCopy Reopen(V7Config config, string folder, FileQueueStore store, Action<string> log) {
            var copy = new WorkingCopy { WorkFolder = folder };
            // The file queue records either a SQL copy name or a copy file. When the name is null,
            // the copy is taken to be a Firebird file.
            if (store.Data.CopySqlDatabase != null) {
                copy.SqlCopy = store.Data.CopySqlDatabase;
                copy.SqlConnection = config.ConnectionStringResolved;
                copy.Settings = V7Session.SqlCopySettings(config, copy.SqlCopy);
                copy.Session = new V7Session(copy.Settings, log);
                try {
                    copy.Session.Open();
                } catch (Exception ex) when (ex.ToString().Contains("SqlException")) {
                    throw new MoveException("The working copy database " + copy.SqlCopy + " couldn't be opened on SQL Server (deleted since?). Run the whole move again.", ex);
                }
            } else {
                if (!System.IO.File.Exists(store.Data.CopyFile)) throw new MoveException("The working copy of the AyaNova 7 database is gone: " + store.Data.CopyFile + ". Run the whole move again.");
                copy.CopyFile = store.Data.CopyFile;
                copy.Settings = V7Session.FirebirdEmbeddedCopySettings(config, copy.CopyFile);
                copy.Session = new V7Session(copy.Settings, log);
                copy.Session.Open();
            }
            var rights = GARRATO.AyaNova.BLL.AyaBizUtils.Right(GARRATO.AyaNova.BLL.RootObjectTypes.ServerMove);
            if (rights != 2) throw new ApplicationException("Internal error: the business objects are not the move tool build (rights " + rights + ").");
            return copy;
        }

        /// <summary>
        /// Throws the copy away, each kind the way it should go: a server database copy has its
        /// DATABASE dropped, an embedded Firebird database file is deleted.
        /// </summary>
        public void Discard(Action<string> log) {
            // Each field is cleared after its cleanup, so calling Discard a second time does
            // nothing.
            if (SqlCopy != null) {
                DatabaseCopy.DropSqlCopy(SqlConnection, SqlCopy, log);
                SqlCopy = null;
            }
            if (CopyFile != null) {
                Exception last = null;
                // The file is tried up to 5 times with 500 ms between attempts, at most about 2.5
                // seconds. If it still can't be deleted, that is only logged, so Discard never
                // throws on a locked file.
                for (var attempt = 0; attempt < 5; attempt++) {
                    try {
                        // Embedded Firebird keeps its file locked until its connections are fully gone:
                        // garbage collection plus pool clearing is what lets go.
                        GC.Collect(); GC.WaitForPendingFinalizers();
                        FbConnection.ClearAllPools();
                        System.IO.File.Delete(CopyFile);
                        last = null;
                    } catch (System.IO.IOException ex) { last = ex; System.Threading.Thread.Sleep(500); continue; }
                    catch (UnauthorizedAccessException ex) { last = ex; System.Threading.Thread.Sleep(500); continue; }
                    break;
                }
                if (last != null) log("Couldn't delete the working copy " + CopyFile + ": " + last.Message);
                CopyFile = null;
            }
        }
    }
}
