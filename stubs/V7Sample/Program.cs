// V7Sample: makes a small AyaNova 7 database for trying the move and for its tests, in place of a
// real v7 installation: <folder>/AYANOVA.FDB (embedded Firebird, the tables the v7 business-object
// stand-in and the scan read, a few records of every kind the move touches), the files its linked
// documents point at in <folder>/docs/, and <folder>/config.txt naming the database the way v7's
// own config.txt does.
//   mono V7Sample.exe <folder> [--old] [--server]
//   --old     schema level 2 (no AUNITOFMEASURE.AACTIVE), for the schema upgrade
//   --server  config.txt names the file on a local Firebird server instead of embedded
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using FirebirdSql.Data.FirebirdClient;
using GARRATO.AyaNova.BLL;

namespace V7Sample
{
    static class Program
    {
        static int Main(string[] args)
        {
            string folder = null;
            bool old = false, server = false;
            foreach (var a in args)
            {
                if (a == "--old") old = true;
                else if (a == "--server") server = true;
                else if (!a.StartsWith("--") && folder == null) folder = a;
                else return Usage("unknown argument " + a);
            }
            if (folder == null) return Usage("no folder given");
            try
            {
                new Sample(Path.GetFullPath(folder), old, server).Make();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("V7Sample failed: " + e);
                return 1;
            }
        }

        static int Usage(string problem)
        {
            Console.Error.WriteLine("V7Sample: " + problem);
            Console.Error.WriteLine("usage: mono V7Sample.exe <folder> [--old] [--server]");
            return 2;
        }
    }

    class Sample
    {
        const string Id16 = "CHAR(16) CHARACTER SET OCTETS";
        const string Audit = ", ACREATED TIMESTAMP, AMODIFIED TIMESTAMP, ACREATOR " + Id16 + ", AMODIFIER " + Id16;
        const string Money = "NUMERIC(18,4)";
        static readonly string Custom = string.Concat(Enumerable.Range(0, 10).Select(i => ", ACUSTOM" + i + " VARCHAR(500)"));
        static readonly DateTime Start = new DateTime(2019, 3, 4, 9, 0, 0);

        // A 1x1 PNG, for the pictures (wiki files, a linked document, the report logo).
        internal static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        readonly string _folder, _docs, _file;
        readonly bool _old, _server;
        readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
        readonly List<string> _lines = new List<string>();
        FbConnection _db;

        internal Sample(string folder, bool old, bool server)
        {
            _folder = folder;
            _docs = Path.Combine(folder, "docs");
            _file = Path.Combine(folder, "AYANOVA.FDB");
            _old = old;
            _server = server;
        }

        // The ids are made to be read: the first group is the kind (the RootObjectTypes value where
        // there is one, 0x100 and up for the others), the last group the record's number.
        static Guid Id(int kind, int n)
        {
            return new Guid(kind.ToString("x8") + "-0000-0000-0000-" + n.ToString("x12"));
        }

        static Guid Id(RootObjectTypes kind, int n) { return Id((int)kind, n); }

        static readonly Guid Admin = User.AdministratorID, Jane = Id(RootObjectTypes.User, 2), OldTech = Id(RootObjectTypes.User, 3);
        static readonly Guid North = Id(RootObjectTypes.Region, 1), Managers = Id(0x101, 1);
        static readonly Guid Acme = Id(RootObjectTypes.Vendor, 1), Bolt = Id(RootObjectTypes.Vendor, 2);
        static readonly Guid Each = Id(0x102, 1), Box = Id(0x102, 2), Filters = Id(0x103, 1), Fasteners = Id(0x103, 2);

        internal void Make()
        {
            Directory.CreateDirectory(_docs);
            var embedded = "ServerType=1;User=SYSDBA;Password=masterkey;Dialect=3;Charset=UTF8;DataBase=" + _file;
            FbConnection.CreateDatabase(embedded, 8192, true, true);
            using (_db = new FbConnection(embedded))
            {
                _db.Open();
                CreateTables();
                Fill();
            }
            FbConnection.ClearAllPools();
            WriteConfig(_server ? "ServerType=0;DataSource=localhost;Port=3050;User=SYSDBA;Password=masterkey;Dialect=3;Charset=UTF8;DataBase=" + _file : embedded);

            Console.WriteLine("Made an AyaNova 7 sample database at schema level " + (_old ? 2 : 3) + ": " + _file);
            Console.WriteLine("config.txt: " + Path.Combine(_folder, "config.txt") + (_server ? " (Firebird server on localhost; chown the file to the firebird user)" : " (embedded)"));
            foreach (var line in _lines) Console.WriteLine(line);
            Console.WriteLine("Rows per table: " + string.Join(", ", _counts.OrderBy(c => c.Key).Select(c => c.Key + " " + c.Value)));
        }

        void CreateTables()
        {
            var named = new[] { "ACLIENT", "AHEADOFFICE", "ACONTRACT", "APROJECT", "AUNIT", "AUNITMODEL", "APURCHASEORDER", "AINVENTORYADJUSTMENT",
                                "ACLIENTSERVICEREQUEST", "ASCHEDULEMARKER", "AMEMO", "ARATE", "ATAXCODE" };
            var ddl = new List<string>
            {
                "CREATE TABLE AGLOBALEX (ADBSCHEMA INTEGER)",
                "CREATE TABLE AGLOBAL (AID " + Id16 + " NOT NULL PRIMARY KEY, AUSEINVENTORY BOOLEAN)",
                "CREATE TABLE AUSER (AID " + Id16 + " NOT NULL PRIMARY KEY, AFIRSTNAME VARCHAR(255), ALASTNAME VARCHAR(255), ALOGIN VARCHAR(255), APASSWORD VARCHAR(255), AACTIVE BOOLEAN" + Audit + ")",
                "CREATE TABLE AREGION (AID " + Id16 + " NOT NULL PRIMARY KEY, ANAME VARCHAR(255))",
                "CREATE TABLE ASECURITYGROUP (AID " + Id16 + " NOT NULL PRIMARY KEY, ANAME VARCHAR(255))",
                "CREATE TABLE AVENDOR (AID " + Id16 + " NOT NULL PRIMARY KEY, ANAME VARCHAR(255)" + Audit + ")",
                "CREATE TABLE AUNITOFMEASURE (AID " + Id16 + " NOT NULL PRIMARY KEY, ANAME VARCHAR(255)" + (_old ? "" : ", AACTIVE BOOLEAN") + ")",
                "CREATE TABLE APARTCATEGORY (AID " + Id16 + " NOT NULL PRIMARY KEY, ANAME VARCHAR(255))",
                "CREATE TABLE APART (AID " + Id16 + " NOT NULL PRIMARY KEY, APARTNUMBER VARCHAR(255), ANAME VARCHAR(255), AMANUFACTURERID " + Id16
                    + ", AMANUFACTURERNUMBER VARCHAR(255), AWHOLESALERID " + Id16 + ", AWHOLESALERNUMBER VARCHAR(255), AALTERNATIVEWHOLESALERID " + Id16
                    + ", AALTERNATIVEWHOLESALERNUMBER VARCHAR(255), ACOST " + Money + ", ARETAIL " + Money + ", AUPC VARCHAR(255), AUNITOFMEASUREID " + Id16
                    + ", APARTCATEGORYID " + Id16 + ", AACTIVE BOOLEAN, ANOTES BLOB SUB_TYPE TEXT" + Custom + Audit + ")",
                "CREATE TABLE ALOANITEM (AID " + Id16 + " NOT NULL PRIMARY KEY, ANAME VARCHAR(255), AACTIVE BOOLEAN, ANOTES BLOB SUB_TYPE TEXT, ASERIAL VARCHAR(500), ARATEHOUR "
                    + Money + ", ARATEHALFDAY " + Money + ", ARATEDAY " + Money + ", ARATEWEEK " + Money + ", ARATEMONTH " + Money + ", ARATEYEAR " + Money
                    + ", AREGIONID " + Id16 + Custom + Audit + ")",
                "CREATE TABLE AOBJECTCUSTOMFIELD (AOBJECTNAME VARCHAR(50) NOT NULL, AFIELDNUMBER INTEGER NOT NULL, ALABEL VARCHAR(255), AVISIBLE BOOLEAN, PRIMARY KEY (AOBJECTNAME, AFIELDNUMBER))",
                "CREATE TABLE AWIKIPAGE (AID " + Id16 + " NOT NULL PRIMARY KEY, AROOTOBJECTID " + Id16 + ", AROOTOBJECTTYPE INTEGER, ACONTENT BLOB SUB_TYPE TEXT" + Audit + ")",
                "CREATE TABLE AFILE (AID " + Id16 + " NOT NULL PRIMARY KEY, AROOTOBJECTID " + Id16 + ", ANAME VARCHAR(255), AFILESIZE INTEGER, ACONTENT BLOB SUB_TYPE BINARY" + Audit + ")",
                "CREATE TABLE AASSIGNEDDOC (AID " + Id16 + " NOT NULL PRIMARY KEY, AROOTOBJECTID " + Id16 + ", AROOTOBJECTTYPE INTEGER, AURL VARCHAR(1024), ADESCRIPTION VARCHAR(255)" + Audit + ")",
                "CREATE TABLE AREPORT (AID " + Id16 + " NOT NULL PRIMARY KEY, ANAME VARCHAR(255), AREPORTKEY VARCHAR(255), AACTIVE BOOLEAN, ASECURITYGROUPID " + Id16
                    + ", AREGIONID " + Id16 + ", ACONTENT BLOB SUB_TYPE BINARY" + Audit + ")",
                "CREATE TABLE AWORKORDER (AID " + Id16 + " NOT NULL PRIMARY KEY, AWORKORDERTYPE INTEGER" + Audit + ")",
                "CREATE TABLE AWORKORDERITEM (AID " + Id16 + " NOT NULL PRIMARY KEY, AWORKORDERID " + Id16 + Audit + ")",
            };
            foreach (var t in named)
                ddl.Add("CREATE TABLE " + t + " (AID " + Id16 + " NOT NULL PRIMARY KEY, ANAME VARCHAR(255)" + Audit + ")");
            foreach (var t in new[] { "AWORKORDERITEMLABOR", "AWORKORDERITEMPART", "AWORKORDERITEMTRAVEL" })
                ddl.Add("CREATE TABLE " + t + " (AID " + Id16 + " NOT NULL PRIMARY KEY, AWORKORDERITEMID " + Id16 + ")");
            foreach (var sql in ddl)
                using (var command = new FbCommand(sql, _db)) command.ExecuteNonQuery();
        }

        void Fill()
        {
            Insert("AGLOBALEX", "ADBSCHEMA", _old ? 2 : 3);
            Insert("AGLOBAL", "AID", Id(0x100, 1), "AUSEINVENTORY", true);

            // Users: the administrator and two more, each with the hashes of a known password.
            AddUser(Admin, "System", "Administrator", "manager", "letmein", true, 0);
            AddUser(Jane, "Jane", "Smith", "jsmith", "jsmith-pw", true, 1);
            AddUser(OldTech, "Old", "Tech", "otech", "otech-pw", false, 2);
            _lines.Add("Users: administrator " + Admin.ToString("B") + " (login manager / letmein), jsmith / jsmith-pw (active), otech / otech-pw (inactive)");

            Insert("AREGION", "AID", North, "ANAME", "North");
            Insert("ASECURITYGROUP", "AID", Managers, "ANAME", "Service managers");
            Record("AVENDOR", Acme, 3, "ANAME", "Acme Manufacturing");
            Record("AVENDOR", Bolt, 4, "ANAME", "Bolt Wholesale Supply");
            if (_old)
            {
                Insert("AUNITOFMEASURE", "AID", Each, "ANAME", "Each");
                Insert("AUNITOFMEASURE", "AID", Box, "ANAME", "Box of 10");
            }
            else
            {
                Insert("AUNITOFMEASURE", "AID", Each, "ANAME", "Each", "AACTIVE", true);
                Insert("AUNITOFMEASURE", "AID", Box, "ANAME", "Box of 10", "AACTIVE", true);
            }
            Insert("APARTCATEGORY", "AID", Filters, "ANAME", "Filters");
            Insert("APARTCATEGORY", "AID", Fasteners, "ANAME", "Fasteners");
            _lines.Add("Region North " + North.ToString("B") + "; security group Service managers; vendors Acme Manufacturing, Bolt Wholesale Supply; units of measure Each, Box of 10; part categories Filters, Fasteners; use inventory ON");

            Insert("AOBJECTCUSTOMFIELD", "AOBJECTNAME", "Part", "AFIELDNUMBER", 0, "ALABEL", "Colour", "AVISIBLE", true);
            Insert("AOBJECTCUSTOMFIELD", "AOBJECTNAME", "Part", "AFIELDNUMBER", 1, "ALABEL", "Shelf", "AVISIBLE", true);
            Insert("AOBJECTCUSTOMFIELD", "AOBJECTNAME", "Part", "AFIELDNUMBER", 2, "ALABEL", "Old code", "AVISIBLE", false);
            Insert("AOBJECTCUSTOMFIELD", "AOBJECTNAME", "LoanItem", "AFIELDNUMBER", 0, "ALABEL", "Asset tag", "AVISIBLE", true);
            Insert("AOBJECTCUSTOMFIELD", "AOBJECTNAME", "LoanItem", "AFIELDNUMBER", 1, "ALABEL", "Condition", "AVISIBLE", false);
            _lines.Add("Custom fields: Part 0 Colour, 1 Shelf (visible), 2 Old code (hidden); LoanItem 0 Asset tag (visible), 1 Condition (hidden)");

            AddParts();
            AddLoanItems();
            AddWiki();
            AddDocs();
            AddReports();
            AddCountedKinds();
            AddWorkOrders();
        }

        void AddUser(Guid id, string first, string last, string login, string password, bool active, int day)
        {
            Record("AUSER", id, day, "AFIRSTNAME", first, "ALASTNAME", last, "ALOGIN", Hash(login), "APASSWORD", Hash(login + password), "AACTIVE", active);
        }

        void AddParts()
        {
            var p1 = Id(RootObjectTypes.Part, 1);
            Record("APART", p1, 5, "APARTNUMBER", "FLT-100", "ANAME", "Air filter", "AMANUFACTURERID", Acme, "AMANUFACTURERNUMBER", "AC-F100",
                "AWHOLESALERID", Bolt, "AWHOLESALERNUMBER", "BW-7781", "ACOST", 4.25m, "ARETAIL", 9.99m, "AUPC", "012345678905",
                "AUNITOFMEASUREID", Each, "APARTCATEGORYID", Filters, "AACTIVE", true, "ANOTES", "Standard air filter for the FX units.",
                "ACUSTOM0", "Blue", "ACUSTOM1", "Shelf A3", "ACUSTOM2", "F-100-OLD");
            // A part with a blank name: the move names it by its number alone.
            Record("APART", Id(RootObjectTypes.Part, 2), 6, "APARTNUMBER", "FLT-200", "ANAME", "", "AMANUFACTURERID", Acme, "AMANUFACTURERNUMBER", "AC-F200",
                "ACOST", 20m, "ARETAIL", 39.5m, "AUNITOFMEASUREID", Box, "APARTCATEGORYID", Filters, "AACTIVE", true, "ACUSTOM0", "White");
            Record("APART", Id(RootObjectTypes.Part, 3), 7, "APARTNUMBER", "BLT-10", "ANAME", "Hex bolt M10", "AWHOLESALERID", Bolt, "AWHOLESALERNUMBER", "BW-10",
                "AALTERNATIVEWHOLESALERID", Acme, "AALTERNATIVEWHOLESALERNUMBER", "AC-B10", "ACOST", 0.12m, "ARETAIL", 0.35m, "AUNITOFMEASUREID", Each,
                "APARTCATEGORYID", Fasteners, "AACTIVE", true, "ANOTES", "Zinc plated.", "ACUSTOM1", "Bin 12");
            Record("APART", Id(RootObjectTypes.Part, 4), 8, "APARTNUMBER", "GSK-5", "ANAME", "Gasket 5 cm", "ACOST", 1m, "ARETAIL", 2.5m, "AACTIVE", false);
            _lines.Add("Parts (4): FLT-100 Air filter " + p1.ToString("B") + " (vendors, Each, Filters, custom 0-2), FLT-200 with a blank name (Box of 10), BLT-10 Hex bolt M10 (Fasteners), GSK-5 Gasket 5 cm (inactive, no vendor, unit or category); ids 00000008-0000-0000-0000-00000000000N, N = 1..4");
        }

        void AddLoanItems()
        {
            Record("ALOANITEM", Id(RootObjectTypes.LoanItem, 1), 9, "ANAME", "Loaner drill", "AACTIVE", true, "ANOTES", "Cordless, with two batteries.", "ASERIAL", "DR-2231",
                "ARATEHOUR", 5m, "ARATEHALFDAY", 15m, "ARATEDAY", 25m, "ARATEWEEK", 90m, "ARATEMONTH", 300m, "ARATEYEAR", 2500m, "AREGIONID", North,
                "ACUSTOM0", "TAG-001", "ACUSTOM1", "Good");
            Record("ALOANITEM", Id(RootObjectTypes.LoanItem, 2), 10, "ANAME", "Loaner ladder", "AACTIVE", true, "ASERIAL", "LD-77",
                "ARATEDAY", 10m, "ARATEWEEK", 40m, "ACUSTOM0", "TAG-002");
            // v8 takes at most 255 characters in a serial, so this one is refused there.
            var serial = "GEN-" + new string('9', 296);
            Record("ALOANITEM", Id(RootObjectTypes.LoanItem, 3), 11, "ANAME", "Loaner generator", "AACTIVE", true, "ASERIAL", serial,
                "ARATEHOUR", 12.5m, "ARATEDAY", 80m, "AREGIONID", North, "ACUSTOM0", "TAG-003", "ACUSTOM1", "Worn");
            _lines.Add("Loan items (3): Loaner drill (North, rates, custom 0-1), Loaner ladder (no region), Loaner generator (North, serial of " + serial.Length + " characters: v8 refuses it); ids 00000007-0000-0000-0000-00000000000N, N = 1..3");
        }

        void AddWiki()
        {
            var global = Wiki(1, Address.GlobalAddressID, RootObjectTypes.Global, "<h1>Company handbook</h1><p>Welcome to the service team. Read the <b>safety rules</b> before your first call.</p>");
            WikiFile(1, global, "handbook.txt", Encoding.UTF8.GetBytes("Company handbook\r\n\r\n1. Safety first.\r\n2. Log every call.\r\n"));
            var region = Wiki(2, North, RootObjectTypes.Region, "<h2>North region</h2><p>The depot is open 7:00 to 16:00.</p>");
            WikiFile(2, region, "north-depot-map.png", Png);
            var part = Wiki(3, Id(RootObjectTypes.Part, 1), RootObjectTypes.Part, "<p>Replace every <b>6 months</b>.</p><ul><li>Check the seal</li><li>Note the date on the frame</li></ul>");
            WikiFile(3, part, "filter-spec.txt", Encoding.UTF8.GetBytes("FLT-100: 400 x 500 x 25 mm, class G4.\r\n"));
            var loan = Wiki(4, Id(RootObjectTypes.LoanItem, 1), RootObjectTypes.LoanItem, "<h3>Before lending</h3><ol><li>Charge both batteries</li><li>Check the chuck</li></ol>");
            WikiFile(4, loan, "drill-checklist.txt", Encoding.UTF8.GetBytes("[ ] batteries charged\r\n[ ] chuck key in the case\r\n"));
            WikiFile(5, loan, "drill-photo.png", Png);
            Wiki(5, Id(RootObjectTypes.Part, 3), RootObjectTypes.Part, "<p>Use a <i>17 mm</i> spanner.</p>");
            _lines.Add("Wiki pages (5): global (root " + Address.GlobalAddressID.ToString("B") + ", 1 file), region North (1 file), part FLT-100 (1 file), loan item Loaner drill (2 files), part BLT-10 (no file)");
            _lines.Add("Wiki files (5, AFILE): handbook.txt, north-depot-map.png, filter-spec.txt, drill-checklist.txt, drill-photo.png");
        }

        Guid Wiki(int n, Guid root, RootObjectTypes type, string html)
        {
            var id = Id(0x104, n);
            Record("AWIKIPAGE", id, 12 + n, "AROOTOBJECTID", root, "AROOTOBJECTTYPE", (int)type, "ACONTENT", html);
            return id;
        }

        void WikiFile(int n, Guid page, string name, byte[] bytes)
        {
            Record("AFILE", Id(0x105, n), 12 + n, "AROOTOBJECTID", page, "ANAME", name, "AFILESIZE", bytes.Length, "ACONTENT", bytes);
        }

        void AddDocs()
        {
            var filterManual = Path.Combine(_docs, "filter-manual.txt");
            File.WriteAllText(filterManual, "Air filter FLT-100\r\nFit with the arrow towards the fan.\r\n");
            var drillManual = Path.Combine(_docs, "drill-manual.txt");
            File.WriteAllText(drillManual, "Loaner drill\r\nCharge for 2 hours before use.\r\n");
            var ladderPhoto = Path.Combine(_docs, "ladder-inspection.png");
            File.WriteAllBytes(ladderPhoto, Png);
            var missing = Path.Combine(_docs, "missing-datasheet.pdf");
            if (File.Exists(missing)) File.Delete(missing);

            Doc(1, RootObjectTypes.Part, Id(RootObjectTypes.Part, 1), filterManual, "Filter manual");
            Doc(2, RootObjectTypes.Part, Id(RootObjectTypes.Part, 1), "https://www.example.com/parts/flt-100", "Maker's page");
            Doc(3, RootObjectTypes.Part, Id(RootObjectTypes.Part, 2), missing, "Data sheet");
            Doc(4, RootObjectTypes.Part, Id(RootObjectTypes.Part, 3), _docs, "Documents folder");
            Doc(5, RootObjectTypes.LoanItem, Id(RootObjectTypes.LoanItem, 1), drillManual, "Drill manual");
            Doc(6, RootObjectTypes.LoanItem, Id(RootObjectTypes.LoanItem, 2), ladderPhoto, "Ladder inspection photo");
            _lines.Add("Linked documents (6): 3 files (FLT-100 filter-manual.txt, Loaner drill drill-manual.txt, Loaner ladder ladder-inspection.png), 1 missing file (FLT-200), 1 web address (FLT-100), 1 folder (BLT-10: " + _docs + ")");
        }

        void Doc(int n, RootObjectTypes type, Guid root, string url, string description)
        {
            Record("AASSIGNEDDOC", Id(0x106, n), 20 + n, "AROOTOBJECTID", root, "AROOTOBJECTTYPE", (int)type, "AURL", url, "ADESCRIPTION", description);
        }

        void AddReports()
        {
            Record("AREPORT", Id(0x107, 1), 30, "ANAME", "Part price list", "AREPORTKEY", "PartList", "AACTIVE", true, "ASECURITYGROUPID", Managers,
                "AREGIONID", Guid.Empty, "ACONTENT", Encoding.UTF8.GetBytes(Layouts.Code));
            Record("AREPORT", Id(0x107, 2), 31, "ANAME", "Loan items by region", "AREPORTKEY", "LoanItemList", "AACTIVE", true, "ASECURITYGROUPID", Guid.Empty,
                "AREGIONID", North, "ACONTENT", Encoding.UTF8.GetBytes(Layouts.Soap(Png)));
            _lines.Add("Reports (2): \"Part price list\" (C# code layout, PartList, group Service managers) " + Id(0x107, 1).ToString("B")
                + ", \"Loan items by region\" (SOAP XML layout, LoanItemList, region North) " + Id(0x107, 2).ToString("B"));
        }

        void AddCountedKinds()
        {
            var kinds = new[]
            {
                Tuple.Create("ACLIENT", (int)RootObjectTypes.Client, new[] { "Riverside Clinic", "Harbour Hotel", "Summit School" }),
                Tuple.Create("AHEADOFFICE", (int)RootObjectTypes.HeadOffice, new[] { "Harbour Group" }),
                Tuple.Create("ACONTRACT", (int)RootObjectTypes.Contract, new[] { "Gold service plan" }),
                Tuple.Create("APROJECT", (int)RootObjectTypes.Project, new[] { "Clinic refit" }),
                Tuple.Create("AUNIT", (int)RootObjectTypes.Unit, new[] { "FX-200 #1001", "FX-200 #1002" }),
                Tuple.Create("AUNITMODEL", (int)RootObjectTypes.UnitModel, new[] { "FX-200" }),
                Tuple.Create("APURCHASEORDER", (int)RootObjectTypes.PurchaseOrder, new[] { "PO 1001" }),
                Tuple.Create("AINVENTORYADJUSTMENT", 0x108, new[] { "Stock count March" }),
                Tuple.Create("ACLIENTSERVICEREQUEST", 0x109, new[] { "Noisy fan in room 4" }),
                Tuple.Create("ASCHEDULEMARKER", 0x10a, new[] { "Staff training day" }),
                Tuple.Create("AMEMO", (int)RootObjectTypes.Memo, new[] { "Welcome to the new system" }),
                Tuple.Create("ARATE", (int)RootObjectTypes.Rate, new[] { "Standard labour", "Travel" }),
                Tuple.Create("ATAXCODE", 0x10b, new[] { "GST" }),
            };
            foreach (var k in kinds)
                for (int i = 0; i < k.Item3.Length; i++)
                    Record(k.Item1, Id(k.Item2, i + 1), 40 + i, "ANAME", k.Item3[i]);
            _lines.Add("Other records: " + string.Join(", ", kinds.Select(k => k.Item1 + " " + k.Item3.Length)));
        }

        void AddWorkOrders()
        {
            var types = new[] { WorkorderTypes.Service, WorkorderTypes.Service, WorkorderTypes.Service, WorkorderTypes.Quote, WorkorderTypes.PreventiveMaintenance };
            // The lines of each item: L labor, P part, T travel.
            var items = new[] { new[] { "LPT", "L" }, new[] { "LP" }, new[] { "T" }, new[] { "LP" }, new[] { "L" } };
            int item = 0, labor = 0, part = 0, travel = 0;
            for (int w = 0; w < types.Length; w++)
            {
                var wo = Id(RootObjectTypes.Workorder, w + 1);
                Record("AWORKORDER", wo, 50 + w, "AWORKORDERTYPE", (int)types[w]);
                foreach (var lines in items[w])
                {
                    var woItem = Id(RootObjectTypes.WorkorderItem, ++item);
                    Record("AWORKORDERITEM", woItem, 50 + w, "AWORKORDERID", wo);
                    foreach (var c in lines)
                    {
                        if (c == 'L') Insert("AWORKORDERITEMLABOR", "AID", Id(RootObjectTypes.WorkorderItemLabor, ++labor), "AWORKORDERITEMID", woItem);
                        if (c == 'P') Insert("AWORKORDERITEMPART", "AID", Id(0x10c, ++part), "AWORKORDERITEMID", woItem);
                        if (c == 'T') Insert("AWORKORDERITEMTRAVEL", "AID", Id(RootObjectTypes.WorkorderItemTravel, ++travel), "AWORKORDERITEMID", woItem);
                    }
                }
            }
            _lines.Add("Work orders (5): 3 Service, 1 Quote, 1 PreventiveMaintenance; " + item + " items; lines: " + labor + " labor, " + part + " part, " + travel + " travel");
        }

        // A record with AID and the audit columns: made by the administrator, changed a month later
        // by Jane Smith on even days.
        void Record(string table, Guid id, int day, params object[] columns)
        {
            var all = new List<object> { "AID", id };
            all.AddRange(columns);
            all.AddRange(new object[] { "ACREATED", Start.AddDays(day), "AMODIFIED", Start.AddDays(day + 30).AddHours(3), "ACREATOR", Admin, "AMODIFIER", day % 2 == 0 ? Jane : Admin });
            Insert(table, all.ToArray());
        }

        // columns: name, value, name, value, ...
        void Insert(string table, params object[] columns)
        {
            using (var command = _db.CreateCommand())
            {
                var names = new List<string>();
                for (int i = 0; i < columns.Length; i += 2)
                {
                    var name = (string)columns[i];
                    names.Add(name);
                    command.Parameters.AddWithValue("@" + name, columns[i + 1] ?? DBNull.Value);
                }
                command.CommandText = "INSERT INTO " + table + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", names.Select(n => "@" + n)) + ")";
                command.ExecuteNonQuery();
            }
            int count;
            _counts.TryGetValue(table, out count);
            _counts[table] = count + 1;
        }

        void WriteConfig(string connectionString)
        {
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var w = XmlWriter.Create(Path.Combine(_folder, "config.txt"), settings))
            {
                w.WriteStartElement("configuration");
                w.WriteElementString("ConnectionType", "Firebird");
                w.WriteElementString("DataBaseType", "FireBird");
                w.WriteElementString("DataBaseConnectionString", connectionString);
                w.WriteEndElement();
            }
        }

        // Uppercase hex SHA-256 of the UTF-8 text, as v7 keeps logins and passwords.
        static string Hash(string s)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }
    }
}
