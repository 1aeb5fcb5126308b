using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace AyaNovaMove
{
    /// <summary>
    /// AyaNova 7's own settings, read from config.txt.
    ///
    /// AyaNova 7 keeps its database location in config.txt at the top level
    /// of its program folder (for example C:\Program Files (x86)\DordaTor Inc.\AyaNova\config.txt).
    /// The move tool reads that same file so it reaches the same database AyaNova reaches.
    /// </summary>
    public class V7Config
    {
        public string ConfigFile { get; private set; }
        public string ConnectionType { get; private set; }      // Firebird or DataPortal
        public string DataBaseType { get; private set; }        // FireBird or MSSQL
        public string ConnectionString { get; private set; }
        public string DataPortalConnection { get; private set; }

        public bool UsesDataPortal
        {
            // Null ConnectionType, from a missing element, is simply false here, so the
            // direct-database branches are taken.
            get { return string.Equals(ConnectionType, "DataPortal", StringComparison.OrdinalIgnoreCase); }
        }
        public bool IsFirebird
        {
            get { return string.Equals(DataBaseType, "FireBird", StringComparison.OrdinalIgnoreCase); }
        }
        public bool IsSqlServer
        {
            get { return string.Equals(DataBaseType, "MSSQL", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// True when the Firebird connection string's ServerType value is "1" (embedded);
        /// any other value means a Firebird server.
        /// </summary>
        public bool IsFirebirdEmbedded
        {
            // ServerType is compared as exact text, so " 1" is trimmed by parsing but "01" counts
            // as a server.
            get { return IsFirebird && ConnectionValue("ServerType") == "1"; }
        }

        public bool IsFirebirdServer
        {
            get { return IsFirebird && !IsFirebirdEmbedded; }
        }

        /// <summary>
        /// The folders where AyaNova's program folder may be found on this computer:
        /// under Program Files (x86) and under Program Files, when that differs.
        /// </summary>
        public static IEnumerable<string> DefaultProgramFolders()
        {
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var folders = new[] { programFilesX86, programFiles }
                .Where(r => !string.IsNullOrEmpty(r)).Distinct();
            foreach (var folder in folders)
                yield return Path.Combine(folder, "DordaTor Inc.", "AyaNova");
        }

        /// <summary>
        /// Given a config.txt, a folder that holds one, or nothing, returns the path of the
        /// config.txt to use, or null when none is found. With nothing given, the default
        /// program folders are searched.
        /// </summary>
        public static string FindConfigFile(string pathOrNull)
        {
            if (!string.IsNullOrWhiteSpace(pathOrNull))
            {
                if (File.Exists(pathOrNull))
                    return Path.GetFullPath(pathOrNull);
                // A path that is neither a file nor a folder holding config.txt returns null
                // without falling back to the default folders.
                var inFolder = Path.Combine(pathOrNull, "config.txt");
                return File.Exists(inFolder) ? Path.GetFullPath(inFolder) : null;
            }
            foreach (var folder in DefaultProgramFolders())
            {
                var candidate = Path.Combine(folder, "config.txt");
                if (File.Exists(candidate))
                    return candidate;
            }
            return null;
        }

        public static V7Config Load(string configFile)
        {
            var doc = new XmlDocument();
            try
            {
                doc.Load(configFile);
            }
            catch (XmlException e)
            {
                bool emptyFile;
                // Only used to choose the wording of the message; a file that can't even be read
                // is reported as damaged.
                try { emptyFile = File.ReadAllText(configFile).Trim().Length == 0; }
                catch (IOException) { emptyFile = false; }
                catch (UnauthorizedAccessException) { emptyFile = false; }
                // The XmlException stays as the inner exception so the parser's detail still
                // reaches the log.
                throw new MoveException(
                    "AyaNova's settings file " + configFile + (emptyFile ? " is empty" : " is damaged")
                    + ", so the move tool can't tell where the AyaNova 7 database is. AyaNova 7 reads"
                    + " the same file, so it can't start on this computer either. If AyaNova 7 runs on"
                    + " another computer, the config.txt in its AyaNova program folder can be copied"
                    + " here; otherwise contact AyaNova support (support@product-vendor.example).", e);
            }
            return new V7Config
            {
                ConfigFile = configFile,
                ConnectionType = Text(doc, "/configuration/ConnectionType"),
                DataBaseType = Text(doc, "/configuration/DataBaseType"),
                ConnectionString = Text(doc, "/configuration/DataBaseConnectionString"),
                DataPortalConnection = Text(doc, "/configuration/DataPortalConnection")
            };
        }

        private static string Text(XmlDocument doc, string xpath)
        {
            var node = doc.SelectSingleNode(xpath);
            // A missing element gives null, while an empty one gives an empty string; the Is*
            // properties treat both as no match.
            return node == null ? null : node.InnerText.Trim();
        }

        /// <summary>
        /// The connection string with %AllUsersProfile% resolved to this computer's
        /// common application data folder (AyaNova 7 config.txt uses it for local Firebird paths).
        /// Only the last occurrence is resolved.
        /// </summary>
        public string ConnectionStringResolved
        {
            get { return ResolveAllUsersProfile(ConnectionString); }
        }

        public static string ResolveAllUsersProfile(string s)
        {
            if (s == null) return null;
            // LastIndexOf means only the last %AllUsersProfile% is replaced; earlier ones stay as
            // literal text, so a string holding two would keep the first unresolved.
            var at = s.LastIndexOf("%AllUsersProfile%", StringComparison.InvariantCultureIgnoreCase);
            if (at == -1) return s;
            // Replaces exactly the matched span, so any case of the token (for example
            // %ALLUSERSPROFILE%) is swapped for the common application data folder and the text
            // around it is kept as is.
            return s.Substring(0, at)
                + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                + s.Substring(at + "%AllUsersProfile%".Length);
        }

        public string ConnectionValue(string key)
        {
            // The first matching key wins, matched without regard to case; null when the key is
            // absent or the connection string is empty.
            return ParseConnectionString(ConnectionStringResolved)
                .Where(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Value).FirstOrDefault();
        }

        public static List<KeyValuePair<string, string>> ParseConnectionString(string s)
        {
            var list = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (var part in s.Split(';'))
            {
                // Parts with no '=' or starting with '=' are dropped, so empty pieces from a
                // trailing ';' vanish. Values are not unquoted, so a value holding ';' splits
                // wrongly; "Password=a;b" yields Password=a and loses "b".
                var eq = part.IndexOf('=');
                if (eq > 0)
                    list.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
            }
            return list;
        }

        public static string WithValue(string connectionString, string key, string value)
        {
            var parts = ParseConnectionString(connectionString);
            bool found = false;
            for (int i = 0; i < parts.Count; i++)
                if (string.Equals(parts[i].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    // Every matching key is replaced, not just the first, so duplicate keys all
                    // end up with the new value and stay duplicated.
                    parts[i] = new KeyValuePair<string, string>(parts[i].Key, value);
                    found = true;
                }
            if (!found)
                parts.Add(new KeyValuePair<string, string>(key, value));
            // The result always ends with ';' and keys keep their original spelling; an empty or
            // null input with key "User" and value "x" gives "User=x;".
            return string.Join(";", parts.Select(kv => kv.Key + "=" + kv.Value)) + ";";
        }

        public static string Without(string connectionString, params string[] keys)
        {
            var parts = ParseConnectionString(connectionString)
                .Where(kv => !keys.Any(k => string.Equals(kv.Key, k, StringComparison.OrdinalIgnoreCase)));
            // Removing every key still yields ";" rather than an empty string.
            return string.Join(";", parts.Select(kv => kv.Key + "=" + kv.Value)) + ";";
        }

        /// <summary>
        /// The connection, described for a person: how to reach the database in words,
        /// not as a .NET connection string.
        /// </summary>
        public string DescribeForPeople()
        {
            if (UsesDataPortal)
                return "through the Data Portal at " + DataPortalConnection;
            if (IsFirebirdEmbedded)
                return "on this computer, " + ConnectionValue("DataBase");
            if (IsFirebird)
            {
                var server = ConnectionValue("DataSource");
                // An empty DataSource is shown as localhost in the description.
                return "Firebird server at " + (string.IsNullOrWhiteSpace(server) ? "localhost" : server)
                    + ", database " + ConnectionValue("DataBase");
            }
            if (IsSqlServer)
            {
                // Tries the SQL Server aliases in turn; with none present the server shows as
                // empty text.
                var server = ConnectionValue("Data Source") ?? ConnectionValue("Server") ?? ConnectionValue("Address");
                // With no catalog named, the description shows AyaNova as the database name.
                var database = ConnectionValue("Initial Catalog") ?? ConnectionValue("Database") ?? "AyaNova";
                return "SQL Server at " + server + ", database " + database;
            }
            // Unknown database types fall back to the log form, which already hides the password.
            return Describe();
        }

        /// <summary>
        /// The connection as a connection string with the password removed, for the log.
        /// </summary>
        public string Describe()
        {
            if (UsesDataPortal)
                return "Data Portal: " + DataPortalConnection;
            // Only keys named Password or Pwd are removed; the resolved string is used so the log
            // shows the actual local path.
            var parts = ParseConnectionString(ConnectionStringResolved)
                .Where(kv => !kv.Key.Equals("Password", StringComparison.OrdinalIgnoreCase)
                          && !kv.Key.Equals("Pwd", StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key + "=" + kv.Value);
            return DataBaseType + ": " + string.Join(";", parts);
        }
    }
}
