// Stand-in for the v7 business objects (GARRATO.Profile): the connection settings that say which
// database the business objects open, and with which provider.

namespace GARRATO.Profile
{
    public class AyaNovaConnectionSettings
    {
        public enum ConnectionType { SQLConnection, DataPortal }
        public enum DataBaseType { Firebird, MicrosoftSQLServer2000orlater }

        public ConnectionType CNType { get; set; }
        public DataBaseType DBType { get; set; }
        public string DataBaseConnectionString { get; set; }
    }
}
