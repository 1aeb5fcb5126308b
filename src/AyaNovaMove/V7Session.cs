using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GARRATO.AyaNova.BLL;
using GARRATO.Data;
using GARRATO.Profile;

namespace AyaNovaMove {
    /// <summary>
    /// Opens the AyaNova 7 business objects against ONE specific database through the BLL's own
    /// connection-setting mechanism: the business objects open AyaNovaConnectionSetting as their
    /// connection, and CreateDatabase picks its provider from the connection string.
    /// Only one database can be open this way at any moment.
    /// </summary>
    public class V7Session {
        /// <summary>
        /// The copy's administrator account is renamed to this login, so the move signs in under a
        /// name of its own rather than the customer's real credentials.
        /// </summary>
        const string MoveLogin = "AyaNovaMove";
        readonly AyaNovaConnectionSettings _settings;
        readonly Action<string> _log;
        public int SchemaAtStart { get; private set; }
        public int SchemaNow { get; private set; }
        /// <summary>
        /// A new random password for each session: 24 random bytes encoded as 32 Base64 characters.
        /// It is kept only in memory, so a copy left behind can't be opened with a known password.
        /// </summary>
        readonly string _movePassword = NewPassword();

        public V7Session(AyaNovaConnectionSettings settings, Action<string> log) {
            _settings = settings;
            _log = log ?? delegate { };
        }

        /// <summary>Settings that open a uniquely named DATABASE on the same SQL Server instance as AyaNova 7.</summary>
        public static AyaNovaConnectionSettings SqlCopySettings(V7Config original, string copyName) {
            return new AyaNovaConnectionSettings() {
                CNType = AyaNovaConnectionSettings.ConnectionType.SQLConnection,
                DBType = AyaNovaConnectionSettings.DataBaseType.MicrosoftSQLServer2000orlater,
                DataBaseConnectionString = DatabaseCopy.SqlCopyConnection(original.ConnectionStringResolved, copyName)
            };
        }

        /// <summary>
        /// Settings that open the copied Firebird file EMBEDDED: the original connection string's
        /// user/charset/dialect, forced to the embedded provider, pointed at the copy.
        /// </summary>
        public static AyaNovaConnectionSettings FirebirdEmbeddedCopySettings(V7Config original, string copyFile) {
            // When the source is SQL Server, these embedded defaults supply the user and dialect
            // that the original string can't.
            string keep = original.IsFirebird ? original.ConnectionStringResolved
                                              : "Dialect=3;User=SYSDBA;Password=masterkey;";
            // An embedded connection must not name a server or port, so any that the original
            // string carries are removed before ServerType is forced.
            keep = V7Config.Without(keep, "DataSource", "Data Source", "Server", "Port");
            keep = V7Config.WithValue(keep, "ServerType", "1");
            return new AyaNovaConnectionSettings() {
                CNType = AyaNovaConnectionSettings.ConnectionType.SQLConnection,
                DBType = AyaNovaConnectionSettings.DataBaseType.Firebird,
                DataBaseConnectionString = V7Config.WithValue(keep, "DataBase", copyFile)
            };
        }

        /// <summary>Points the business objects at the copy, resets the AyaNovaMove administrator login, and logs in.</summary>
        public void Open() {
            // The schema is read before anything else, so the log shows the level the copy started
            // at even if the upgrade below changes it.
            SchemaAtStart = ReadSchema();
            _log("Database schema level: " + SchemaAtStart);
            // The login must be rewritten before the BLL logs in, because Login checks against the
            // stored hashes that this UPDATE replaces.
            ResetAdministratorLogin();
            InitializeAndLogin();
            if (AyaBizUtils.SchemaOutdated) {
                _log("Upgrading the copy to the current AyaNova 7 format...");
                // After UpdateSchema the business objects are initialized and logged in again, so
                // later work runs against the upgraded schema.
                AyaBizUtils.UpdateSchema();
                InitializeAndLogin();
            }
            SchemaNow = ReadSchema();
            if (SchemaNow != SchemaAtStart) {
                _log("Upgraded the copy from schema level " + SchemaAtStart + " to " + SchemaNow);
            }
        }

        void InitializeAndLogin() {
            try {
                // The setting has to be assigned before Login, because the business objects open
                // whatever connection this holds at that moment.
                AyaBizUtils.AyaNovaConnectionSetting = _settings;
                AyaBizUtils.Login(MoveLogin, _movePassword);
            } catch (Exception ex) {
                // Only the known startup failures are reworded for the user; any other exception
                // is rethrown unchanged, keeping its stack.
                var plain = PlainStartupProblem(ex);
                if (plain != null) throw new MoveException(plain, ex);
                throw;
            }
            // Login can return without throwing and still leave no authenticated principal, so the
            // thread's identity is checked as well.
            if (System.Threading.Thread.CurrentPrincipal == null || !System.Threading.Thread.CurrentPrincipal.Identity.IsAuthenticated) {
                throw new ApplicationException("Could not log in to the copy of the AyaNova database.");
            }
        }

        // What's usually behind this failure, in plain words.
        internal static string PlainStartupProblem(Exception ex) {
            // The recognised text may sit on any inner exception, so the whole chain is walked,
            // not only the outer message.
            for (var e = ex; e != null; e = e.InnerException) {
                var m = e.Message ?? "";
                if (m.Contains("A VALID AYANOVA LICENSE WAS NOT FOUND"))
                    return "The AyaNova 7 license key saved in the database is damaged, so AyaNova 7's own " +
                           "checks won't open the database (AyaNova 7 itself refuses it too), and it can't " +
                           "be moved. Your AyaNova 7 database hasn't been changed. Contact AyaNova support " +
                           "(support@vendor.example) and include this message.";
                if (m.Contains("Database is missing startup information"))
                    return "The AyaNova 7 database is missing the information AyaNova 7 reads when it starts: " +
                           "it's damaged, or it isn't an AyaNova database. Check that the database named in " +
                           "AyaNova's config.txt is the one AyaNova 7 uses. Your AyaNova 7 database hasn't " +
                           "been changed. If AyaNova 7 opens it, contact AyaNova support (support@vendor.example) " +
                           "and include this message.";
            }
            return null;
        }

        int ReadSchema() {
            var db = GARRATO.Data.GARRATODatabaseFactory.CreateDatabase(_settings);
            return Convert.ToInt32(db.ExecuteScalar(CommandType.Text, "SELECT ADBSCHEMA FROM AGLOBALEX"));
        }

        /// <summary>
        /// Gives the administrator account the AyaNovaMove login and a fresh password (and re-enables it)
        /// with a plain UPDATE, done before the BLL logs in.
        /// </summary>
        void ResetAdministratorLogin() {
            var db = GARRATO.Data.GARRATODatabaseFactory.CreateDatabase(_settings);
            var sql = db.GetSqlStringCommandWrapper("UPDATE AUSER SET ALOGIN=@Login, APASSWORD=@Password, AACTIVE=@aTrue WHERE AID=@ID");
            // The stored login and password are uppercase hex SHA-256 digests of UTF-8 text, and
            // the password hash is salted with the login. For example, the password column holds
            // SHA256("AyaNovaMove" + password).
            sql.AddInParameter("@Login", DbType.String, Sha256Hex(MoveLogin));
            sql.AddInParameter("@Password", DbType.String, Sha256Hex(MoveLogin + _movePassword));
            sql.AddInParameter("@aTrue", DbType.Boolean, true);
            // Only the built-in administrator row is touched; every other user in the copy keeps
            // its login.
            sql.AddInParameter("@ID", DbType.Guid, User.AdministratorID);
            db.ExecuteNonQuery(sql);
        }

        static string Sha256Hex(string s) {
            using (var sha = new SHA256Managed()) {
                // BitConverter produces "AB-CD-..." and the dashes are stripped, which leaves 64
                // uppercase hex characters.
                return BitConverter.ToString(sha.ComputeHash(new UTF8Encoding().GetBytes(s))).Replace("-", "");
            }
        }

        static string NewPassword() {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
    }
}
