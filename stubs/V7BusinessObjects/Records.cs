// Stand-in for the v7 business objects (GARRATO.AyaNova.BLL): the records the move reads one by
// one (parts, loan items, their linked documents and custom fields, wiki pages and their files,
// reports), each read from its table in the database AyaBizUtils.AyaNovaConnectionSetting names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace GARRATO.AyaNova.BLL
{
    // What a part and a loan item both carry: their linked documents, who made and last changed
    // them and when, and their custom field values.
    public abstract class BizRecord
    {
        string[] _custom;

        public AssignedDocs Docs { get; private set; }
        public Guid Creator { get; private set; }
        public Guid Modifier { get; private set; }
        public string Created { get; private set; }
        public string Modified { get; private set; }

        protected void ReadShared(DataRow row, RootObjectTypes type, Guid id)
        {
            Docs = AssignedDocs.Of(type, id);
            Creator = Db.Id(row["ACREATOR"]);
            Modifier = Db.Id(row["AMODIFIER"]);
            Created = Db.When(row["ACREATED"]);
            Modified = Db.When(row["AMODIFIED"]);
            _custom = Db.Custom(row);
        }

        // number: 0 to 9, the ACUSTOMn column
        public string GetCustomFieldValue(int number)
        {
            return _custom[number];
        }
    }

    public class Part : BizRecord
    {
        public Guid ID { get; private set; }
        public string PartNumber { get; private set; }
        public string Name { get; private set; }
        public Guid ManufacturerID { get; private set; }
        public string ManufacturerNumber { get; private set; }
        public Guid WholesalerID { get; private set; }
        public string WholesalerNumber { get; private set; }
        public Guid AlternativeWholesalerID { get; private set; }
        public string AlternativeWholesalerNumber { get; private set; }
        public decimal Cost { get; private set; }
        public decimal Retail { get; private set; }
        public string UPC { get; private set; }
        public Guid UnitOfMeasureID { get; private set; }
        public Guid PartCategoryID { get; private set; }
        public bool Active { get; private set; }
        public string Notes { get; private set; }

        public static Part GetItem(Guid id)
        {
            var row = Db.Row("SELECT * FROM APART WHERE AID = @P0", "part", id);
            var part = new Part
            {
                ID = Db.Id(row["AID"]),
                PartNumber = Db.Text(row["APARTNUMBER"]),
                Name = Db.Text(row["ANAME"]),
                ManufacturerID = Db.Id(row["AMANUFACTURERID"]),
                ManufacturerNumber = Db.Text(row["AMANUFACTURERNUMBER"]),
                WholesalerID = Db.Id(row["AWHOLESALERID"]),
                WholesalerNumber = Db.Text(row["AWHOLESALERNUMBER"]),
                AlternativeWholesalerID = Db.Id(row["AALTERNATIVEWHOLESALERID"]),
                AlternativeWholesalerNumber = Db.Text(row["AALTERNATIVEWHOLESALERNUMBER"]),
                Cost = Db.Money(row["ACOST"]),
                Retail = Db.Money(row["ARETAIL"]),
                UPC = Db.Text(row["AUPC"]),
                UnitOfMeasureID = Db.Id(row["AUNITOFMEASUREID"]),
                PartCategoryID = Db.Id(row["APARTCATEGORYID"]),
                Active = Db.Bool(row["AACTIVE"]),
                Notes = Db.Text(row["ANOTES"]),
            };
            part.ReadShared(row, RootObjectTypes.Part, id);
            return part;
        }
    }

    public class LoanItem : BizRecord
    {
        public Guid ID { get; private set; }
        public string Name { get; private set; }
        public bool Active { get; private set; }
        public string Notes { get; private set; }
        public string Serial { get; private set; }
        public decimal RateHour { get; private set; }
        public decimal RateHalfDay { get; private set; }
        public decimal RateDay { get; private set; }
        public decimal RateWeek { get; private set; }
        public decimal RateMonth { get; private set; }
        public decimal RateYear { get; private set; }
        public Guid RegionID { get; private set; }

        public static LoanItem GetItem(Guid id)
        {
            var row = Db.Row("SELECT * FROM ALOANITEM WHERE AID = @P0", "loan item", id);
            var item = new LoanItem
            {
                ID = Db.Id(row["AID"]),
                Name = Db.Text(row["ANAME"]),
                Active = Db.Bool(row["AACTIVE"]),
                Notes = Db.Text(row["ANOTES"]),
                Serial = Db.Text(row["ASERIAL"]),
                RateHour = Db.Money(row["ARATEHOUR"]),
                RateHalfDay = Db.Money(row["ARATEHALFDAY"]),
                RateDay = Db.Money(row["ARATEDAY"]),
                RateWeek = Db.Money(row["ARATEWEEK"]),
                RateMonth = Db.Money(row["ARATEMONTH"]),
                RateYear = Db.Money(row["ARATEYEAR"]),
                RegionID = Db.Id(row["AREGIONID"]),
            };
            item.ReadShared(row, RootObjectTypes.LoanItem, id);
            return item;
        }
    }

    public class AssignedDoc
    {
        public Guid ID { get; internal set; }
        public string URL { get; internal set; }
        public string Description { get; internal set; }
    }

    public class AssignedDocs : IEnumerable<AssignedDoc>
    {
        readonly List<AssignedDoc> _items = new List<AssignedDoc>();

        public int Count { get { return _items.Count; } }

        internal static AssignedDocs Of(RootObjectTypes type, Guid id)
        {
            var docs = new AssignedDocs();
            foreach (DataRow row in Db.Rows("SELECT AID, AURL, ADESCRIPTION FROM AASSIGNEDDOC WHERE AROOTOBJECTID = @P0 AND AROOTOBJECTTYPE = @P1 ORDER BY ACREATED", id, (int)type))
                docs._items.Add(new AssignedDoc { ID = Db.Id(row["AID"]), URL = Db.Text(row["AURL"]), Description = Db.Text(row["ADESCRIPTION"]) });
            return docs;
        }

        public IEnumerator<AssignedDoc> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ObjectCustomField
    {
        public int FieldNumber { get; internal set; }
        public string Label { get; internal set; }
        public bool Visible { get; internal set; }
    }

    public class ObjectCustomFields : IEnumerable<ObjectCustomField>
    {
        readonly List<ObjectCustomField> _items = new List<ObjectCustomField>();

        public int Count { get { return _items.Count; } }

        // objectName: "Part" or "LoanItem"
        public static ObjectCustomFields GetItems(string objectName)
        {
            var fields = new ObjectCustomFields();
            foreach (DataRow row in Db.Rows("SELECT AFIELDNUMBER, ALABEL, AVISIBLE FROM AOBJECTCUSTOMFIELD WHERE AOBJECTNAME = @P0 ORDER BY AFIELDNUMBER", objectName))
                fields._items.Add(new ObjectCustomField { FieldNumber = Convert.ToInt32(row["AFIELDNUMBER"]), Label = Db.Text(row["ALABEL"]), Visible = Db.Bool(row["AVISIBLE"]) });
            return fields;
        }

        public IEnumerator<ObjectCustomField> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class AyaFileInfo
    {
        public Guid ID { get; internal set; }
        public string Name { get; internal set; }
        public long Size { get; internal set; }
    }

    public class WikiPage
    {
        public Guid ID { get; private set; }
        public string Content { get; private set; }
        public List<AyaFileInfo> Files { get; private set; }

        public static bool HasWiki(Guid rootObjectId)
        {
            return Db.Rows("SELECT AID FROM AWIKIPAGE WHERE AROOTOBJECTID = @P0", rootObjectId).Count > 0;
        }

        // A record without a wiki page gets an empty one (ID empty, no content, no files).
        public static WikiPage GetItem(TypeAndID tid)
        {
            var page = new WikiPage { Content = "", Files = new List<AyaFileInfo>() };
            var rows = Db.Rows("SELECT AID, ACONTENT FROM AWIKIPAGE WHERE AROOTOBJECTID = @P0 AND AROOTOBJECTTYPE = @P1 ORDER BY ACREATED", tid.ID, (int)tid.RootObjectType);
            if (rows.Count == 0) return page;
            page.ID = Db.Id(rows[0]["AID"]);
            page.Content = Db.Text(rows[0]["ACONTENT"]);
            foreach (DataRow row in Db.Rows("SELECT AID, ANAME, AFILESIZE FROM AFILE WHERE AROOTOBJECTID = @P0 ORDER BY ANAME", page.ID))
                page.Files.Add(new AyaFileInfo { ID = Db.Id(row["AID"]), Name = Db.Text(row["ANAME"]), Size = row["AFILESIZE"] is DBNull ? 0 : Convert.ToInt64(row["AFILESIZE"]) });
            return page;
        }
    }

    public class AyaFile
    {
        byte[] _content;

        public Guid ID { get; private set; }
        public string Name { get; private set; }

        public static AyaFile GetItem(Guid id)
        {
            var row = Db.Row("SELECT AID, ANAME, ACONTENT FROM AFILE WHERE AID = @P0", "wiki file", id);
            return new AyaFile { ID = Db.Id(row["AID"]), Name = Db.Text(row["ANAME"]), _content = row["ACONTENT"] as byte[] ?? new byte[0] };
        }

        public MemoryStream GetContent()
        {
            return new MemoryStream(_content, false);
        }
    }

    public class Report
    {
        byte[] _content;

        public Guid ID { get; private set; }
        public string Name { get; private set; }
        public string ReportKey { get; private set; }
        public bool Active { get; private set; }
        public Guid SecurityGroupID { get; private set; }
        public Guid RegionID { get; private set; }
        public string Created { get; private set; }
        public string Modified { get; private set; }

        public static Report GetItem(Guid id)
        {
            var row = Db.Row("SELECT AID, ANAME, AREPORTKEY, AACTIVE, ASECURITYGROUPID, AREGIONID, ACONTENT, ACREATED, AMODIFIED FROM AREPORT WHERE AID = @P0", "report", id);
            return new Report
            {
                ID = Db.Id(row["AID"]),
                Name = Db.Text(row["ANAME"]),
                ReportKey = Db.Text(row["AREPORTKEY"]),
                Active = Db.Bool(row["AACTIVE"]),
                SecurityGroupID = Db.Id(row["ASECURITYGROUPID"]),
                RegionID = Db.Id(row["AREGIONID"]),
                Created = Db.When(row["ACREATED"]),
                Modified = Db.When(row["AMODIFIED"]),
                _content = row["ACONTENT"] as byte[] ?? new byte[0]
            };
        }

        // The stored layout, as its bytes.
        public MemoryStream GetReportContent()
        {
            return new MemoryStream(_content, false);
        }
    }
}
