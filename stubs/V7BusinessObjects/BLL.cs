// Stand-in for the v7 business objects (GARRATO.AyaNova.BLL): the enums, signing in, the schema
// level, and the pick lists the move reads. Everything is read from the database that
// AyaBizUtils.AyaNovaConnectionSetting names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using GARRATO.Data;
using GARRATO.Profile;

namespace GARRATO.AyaNova.BLL
{
    public enum RootObjectTypes
    {
        Nothing, Global, Region, User, Client, Contract, HeadOffice, LoanItem, Part, PM, Workorder, WorkorderItem,
        WorkorderItemLabor, WorkorderItemTravel, Memo, Project, PurchaseOrder, Unit, UnitModel, Vendor, Rate, ServerMove
    }

    public enum WorkorderTypes { Unknown, Service, Quote, PreventiveMaintenance }

    public enum AyaUnitsOfTime { Second, Minute, Hour, Day, Week, Month, Year }

    public static class AyaBizUtils
    {
        // The schema level this build knows: level 3 added AUNITOFMEASURE.AACTIVE.
        const int CurrentSchema = 3;

        static AyaNovaConnectionSettings _setting;
        static volatile bool _signedIn;

        public static AyaNovaConnectionSettings AyaNovaConnectionSetting
        {
            get { return _setting; }
            // Another database means nobody is signed in to it yet.
            set { _setting = value; _signedIn = false; }
        }

        public static void Login(string login, string password)
        {
            _signedIn = false;
            var loginHash = Db.Hash(login);
            var passwordHash = Db.Hash(login + password);
            DataRow user = null;
            foreach (DataRow row in Db.Rows("SELECT AID, APASSWORD, AACTIVE FROM AUSER WHERE ALOGIN = @P0", loginHash))
                if (string.Equals(Db.Text(row["APASSWORD"]), passwordHash, StringComparison.OrdinalIgnoreCase)) user = row;
            if (user == null) throw new SecurityException("Login failed: wrong login name or password.");
            if (!Db.Bool(user["AACTIVE"])) throw new SecurityException("Login failed: the user " + login + " is not active.");
            _signedIn = true;
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(login, "AyaNova"), new string[0]);
        }

        public static bool SchemaOutdated
        {
            get { return ReadSchema() < CurrentSchema; }
        }

        public static void UpdateSchema()
        {
            if (ReadSchema() >= CurrentSchema) return;
            var db = Db.Open();
            db.ExecuteNonQuery(db.GetSqlStringCommandWrapper(db.IsFirebird
                ? "ALTER TABLE AUNITOFMEASURE ADD AACTIVE BOOLEAN DEFAULT TRUE"
                : "ALTER TABLE AUNITOFMEASURE ADD AACTIVE BIT NOT NULL DEFAULT 1"));
            // Firebird leaves the new column NULL in the rows already there.
            var active = db.GetSqlStringCommandWrapper("UPDATE AUNITOFMEASURE SET AACTIVE = @Active WHERE AACTIVE IS NULL");
            active.AddInParameter("@Active", DbType.Boolean, true);
            db.ExecuteNonQuery(active);
            var level = db.GetSqlStringCommandWrapper("UPDATE AGLOBALEX SET ADBSCHEMA = @Level");
            level.AddInParameter("@Level", DbType.Int32, CurrentSchema);
            db.ExecuteNonQuery(level);
        }

        // This is the move tool's build: signed in, it has full rights to everything.
        public static int Right(RootObjectTypes t)
        {
            return _signedIn ? 2 : 0;
        }

        static int ReadSchema()
        {
            return Convert.ToInt32(Db.Open().ExecuteScalar(CommandType.Text, "SELECT ADBSCHEMA FROM AGLOBALEX"));
        }
    }

    // Reading helpers for the objects of this assembly.
    internal static class Db
    {
        internal static GARRATODatabase Open()
        {
            if (AyaBizUtils.AyaNovaConnectionSetting == null)
                throw new InvalidOperationException("AyaBizUtils.AyaNovaConnectionSetting is not set.");
            return GARRATODatabaseFactory.CreateDatabase(AyaBizUtils.AyaNovaConnectionSetting);
        }

        // The values are passed as @P0, @P1, ... in order.
        internal static DataRowCollection Rows(string sql, params object[] values)
        {
            var db = Open();
            var command = db.GetSqlStringCommandWrapper(sql);
            for (int i = 0; i < values.Length; i++)
            {
                var v = values[i];
                var type = v is Guid ? DbType.Guid : v is int ? DbType.Int32 : v is bool ? DbType.Boolean : DbType.String;
                command.AddInParameter("@P" + i, type, v);
            }
            return db.ExecuteDataSet(command).Tables[0].Rows;
        }

        internal static DataRow Row(string sql, string what, Guid id)
        {
            var rows = Rows(sql, id);
            if (rows.Count == 0) throw new ApplicationException("There is no " + what + " with the id " + id.ToString("B") + ".");
            return rows[0];
        }

        internal static Guid Id(object o)
        {
            if (o is Guid) return (Guid)o;
            var bytes = o as byte[];
            if (bytes != null && bytes.Length == 16) return new Guid(bytes);
            if (o == null || o is DBNull) return Guid.Empty;
            return new Guid(Convert.ToString(o, CultureInfo.InvariantCulture).Trim());
        }

        internal static string Text(object o)
        {
            return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        internal static bool Bool(object o)
        {
            return o != null && !(o is DBNull) && Convert.ToBoolean(o);
        }

        internal static decimal Money(object o)
        {
            return o == null || o is DBNull ? 0m : Convert.ToDecimal(o);
        }

        internal static string When(object o)
        {
            return o is DateTime ? ((DateTime)o).ToString("s", CultureInfo.InvariantCulture) : "";
        }

        internal static string[] Custom(DataRow row)
        {
            var values = new string[10];
            for (int i = 0; i < 10; i++) values[i] = Text(row["ACUSTOM" + i]);
            return values;
        }

        // Uppercase hex SHA-256 of the UTF-8 text, the way the stored logins and passwords are kept.
        internal static string Hash(string s)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))).Replace("-", "");
        }
    }

    public class TypeAndID
    {
        public TypeAndID(RootObjectTypes t, Guid id)
        {
            RootObjectType = t;
            ID = id;
        }

        public RootObjectTypes RootObjectType { get; private set; }
        public Guid ID { get; private set; }
    }

    public class User
    {
        public static readonly Guid AdministratorID = new Guid("00000003-0000-0000-0000-000000000001");
    }

    public class Address
    {
        // The root of the one global wiki page.
        public static readonly Guid GlobalAddressID = new Guid("00000001-0000-0000-0000-000000000001");
    }

    public class Global
    {
        public bool UseInventory { get; private set; }

        public static Global GetItem()
        {
            var rows = Db.Rows("SELECT AUSEINVENTORY FROM AGLOBAL");
            if (rows.Count == 0) throw new ApplicationException("The database has no global settings (AGLOBAL is empty).");
            return new Global { UseInventory = Db.Bool(rows[0]["AUSEINVENTORY"]) };
        }
    }

    public class LocalizedTextTable
    {
        public Dictionary<string, string> LT = new Dictionary<string, string>();
    }

    public class NameValue
    {
        public Guid Value { get; internal set; }
        public string Display { get; internal set; }
    }

    public class RegionList : IEnumerable<RegionList.RegionListInfo>
    {
        public class RegionListInfo
        {
            public NameValue LT_Region_Label_Name { get; internal set; }
        }

        readonly List<RegionListInfo> _items = new List<RegionListInfo>();

        public static RegionList GetList(string filter)
        {
            if (!string.IsNullOrEmpty(filter)) throw new NotSupportedException("This stand-in only lists all regions (filter \"\").");
            var list = new RegionList();
            foreach (DataRow row in Db.Rows("SELECT AID, ANAME FROM AREGION ORDER BY ANAME"))
                list._items.Add(new RegionListInfo { LT_Region_Label_Name = new NameValue { Value = Db.Id(row["AID"]), Display = Db.Text(row["ANAME"]) } });
            return list;
        }

        public IEnumerator<RegionListInfo> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class PartCategoryPickList : IEnumerable<PartCategoryPickList.PartCategoryPickListInfo>
    {
        public class PartCategoryPickListInfo
        {
            public Guid ID { get; internal set; }
            public string Name { get; internal set; }
        }

        readonly List<PartCategoryPickListInfo> _items = new List<PartCategoryPickListInfo>();

        public static PartCategoryPickList GetList()
        {
            var list = new PartCategoryPickList();
            foreach (DataRow row in Db.Rows("SELECT AID, ANAME FROM APARTCATEGORY ORDER BY ANAME"))
                list._items.Add(new PartCategoryPickListInfo { ID = Db.Id(row["AID"]), Name = Db.Text(row["ANAME"]) });
            return list;
        }

        public IEnumerator<PartCategoryPickListInfo> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class PartPickList : IEnumerable<PartPickList.PartPickListInfo>
    {
        public class PartPickListInfo
        {
            public Guid ID { get; internal set; }
        }

        readonly List<PartPickListInfo> _items = new List<PartPickListInfo>();

        public int Count { get { return _items.Count; } }

        public static PartPickList GetAllParts()
        {
            var list = new PartPickList();
            foreach (DataRow row in Db.Rows("SELECT AID FROM APART ORDER BY APARTNUMBER"))
                list._items.Add(new PartPickListInfo { ID = Db.Id(row["AID"]) });
            return list;
        }

        public IEnumerator<PartPickListInfo> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class UnitOfMeasurePickList
    {
        public class UnitOfMeasurePickListInfo
        {
            public Guid ID { get; internal set; }
            public string Name { get; internal set; }
        }

        readonly Dictionary<Guid, UnitOfMeasurePickListInfo> _items = new Dictionary<Guid, UnitOfMeasurePickListInfo>();

        public static UnitOfMeasurePickList GetList(bool activeOnly)
        {
            var list = new UnitOfMeasurePickList();
            var rows = activeOnly ? Db.Rows("SELECT AID, ANAME FROM AUNITOFMEASURE WHERE AACTIVE = @P0", true)
                                  : Db.Rows("SELECT AID, ANAME FROM AUNITOFMEASURE");
            foreach (DataRow row in rows)
            {
                var item = new UnitOfMeasurePickListInfo { ID = Db.Id(row["AID"]), Name = Db.Text(row["ANAME"]) };
                list._items[item.ID] = item;
            }
            return list;
        }

        public bool Contains(Guid id) { return _items.ContainsKey(id); }

        public UnitOfMeasurePickListInfo this[Guid id] { get { return _items[id]; } }
    }

    public class PickListAutoComplete : IEnumerable<PickListAutoComplete.PickListAutoCompleteInfo>
    {
        public class PickListAutoCompleteInfo
        {
            public Guid ID { get; internal set; }
            public string Name { get; internal set; }
        }

        readonly List<PickListAutoCompleteInfo> _items = new List<PickListAutoCompleteInfo>();

        public int Count { get { return _items.Count; } }

        // Only what the move asks for: every loan item ("**", "loanitem").
        public static PickListAutoComplete GetList(string query, string objectName)
        {
            if (query != "**" || !string.Equals(objectName, "loanitem", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("This stand-in only lists all loan items (\"**\", \"loanitem\").");
            var list = new PickListAutoComplete();
            foreach (DataRow row in Db.Rows("SELECT AID, ANAME FROM ALOANITEM ORDER BY ANAME"))
                list._items.Add(new PickListAutoCompleteInfo { ID = Db.Id(row["AID"]), Name = Db.Text(row["ANAME"]) });
            return list;
        }

        public IEnumerator<PickListAutoCompleteInfo> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
