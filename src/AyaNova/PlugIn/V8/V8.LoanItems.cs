/*
 * Exports the v7 loan items as v8 loan units, one record at a time. Custom field schema is
 * exported once before the loop. Each item becomes a JSON object built from its v7 fields, tags
 * and custom field data, is posted, and has its v7 and v8 ids mapped. Attachments are exported
 * next, and the record is put again only when wiki content or document notes were added. An event
 * log entry closes each record.
 */
using GARRATO.AyaNova.BLL;
using GARRATO.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;

namespace AyaNova.PlugIn.V8
{
    partial class V8
    {
        private async Task ExportLoanItems(ProgressForm progress)
        {
            // Runs before any GetUniqueName call in the loop below.
            ResetUniqueNames();
            if (!progress.KeepGoing) return;
            progress.Op("Start Loan item export");
            progress.SubOp("");

            String ayaType = "LoanItem";
            var loanUnitUDFAyaType = "LoanUnit";
            ObjectCustomFields customFields = ObjectHasCustomFieldDataToExport(ayaType);
            Boolean hasUDF = (customFields != null);

            // The returned id list is passed to CustomFieldData for each record, so the schema
            // export must come before the loop.
            List<int> v7CustomFieldIDList = await ExportCustomFieldSchema(customFields, ayaType, loanUnitUDFAyaType);

            PickListAutoComplete plv = PickListAutoComplete.GetList("**", "loanitem");

            progress.Append("Exporting " + plv.Count.ToString() + " " + ayaType + "s");

            foreach (PickListAutoComplete.PickListAutoCompleteInfo i in plv)
            {
                // Checked per record, so a cancel stops between records and never midway through
                // one.
                if (!progress.KeepGoing) break;

                try
                {
                    RecordStarting(progress, "Loan item");

                    List<string> Tags = new List<string>();
                    AddImportTag(Tags);

                    //#MAIN MAP EXEMPLAR 1: preparation -----------------------------
                    //1. Obtaining an object for AyaNova7 of the object type
                    LoanItem v7item = LoanItem.GetItem(i.ID);
                    //2. Get the ayatype to handle attachments & tags
                    var ayaTypeTyped = new TypeAndID(RootObjectTypes.LoanItem, v7item.ID);
                    //3. We have a new json object 
                    dynamic v8item = new JObject();

                    //#MAIN MAP EXEMPLAR 2: set values on the v8 object
                    v8item.name = GetUniqueName(v7item.Name);
                    // Skips a record whose v7 id is already mapped, so no second v8 unit is posted
                    // for it; the name was already taken by GetUniqueName above.
                    if (IsDuplicatev7v8IdMapItem(v7item.ID, v7item.Name, progress)) continue; //dupe for some reason
                    progress.Op(ayaType + " " + v8item.name);
                    v8item.active = v7item.Active;                        
                    v8item.notes = v7item.Notes;
                    v8item.serial = v7item.Serial;                        
                    v8item.rateHour = v7item.RateHour;
                    v8item.rateHalfDay = v7item.RateHalfDay;
                    v8item.rateDay = v7item.RateDay;
                    v8item.rateWeek = v7item.RateWeek;
                    v8item.rateMonth = v7item.RateMonth;
                    v8item.rateYear = v7item.RateYear;                        

                    // Every exported unit gets the same default rate of 1, whatever its v7 rates
                    // are.
                    v8item.defaultRate = 1;

                    //region
                    TagFromv7Guid(v7item.RegionID, Tags); //Tags here is List<String>
                    // Must follow TagFromv7Guid so the region tag is included in what is set.
                    SetTags(v8item, Tags);

                    if (hasUDF) v8item.customFields = CustomFieldData(v7item, v7CustomFieldIDList);

                    //#MAIN MAP EXEMPLAR 5: send to api
                    dynamic postResult = await util.PostAsync("loan-unit", v8item);
                    long newresult = util.IdFromResponse(postResult);

                    // The mapping is stored before attachments and wiki are handled, so a later
                    // failure in this record still leaves the v8 id mapped.
                    Addv7v8IdMap(v7item.ID, newresult);

                    //#MAIN MAP EXEMPLAR 5 part 2: handle attachments  & wiki	
                    await ExportAttachments(ayaTypeTyped, progress, util.AyaType.LoanUnit);

                    bool repost = false;
                    // From here on the repost works from the server's returned copy of the record
                    // rather than the local object.
                    v8item = postResult.ObjectResponse["data"];

                    if (WikiPage.HasWiki(v7item.ID))
                    {
                        v8item.wiki = await GetWikiContent(ayaTypeTyped);
                        repost = true;
                    }

                    string AttachNoteResults = await ExportDocs(ayaTypeTyped, v7item.Docs, progress, util.AyaType.LoanUnit);
                    if (!String.IsNullOrEmpty(AttachNoteResults))
                    {
                        // Document results are appended after a dashed separator, so existing
                        // notes are kept, e.g. "Keep dry" plus "x" gives "Keep dry", the separator
                        // line, then "x".
                        v8item.notes = v8item.notes + "\n-----------------\n" + AttachNoteResults;
                        repost = true;
                    }

                    //#MAIN MAP EXEMPLAR 5 part 3 PUT to api if necessary (for files, wiki etc.)
                    if (repost)  
                    {
                        // A single put covers both the wiki and the notes changes.
                        await util.PutAsync("loan-unit", v8item);
                    }

                    //#MAIN MAP EXEMPLAR 6 - log event -----------
                    await util.EventLog(util.AyaType.LoanUnit, newresult, await Getv7v8UserIdAlwaysNoFailSubstituteIfNecessary(v7item.Creator), await Getv7v8UserIdAlwaysNoFailSubstituteIfNecessary(v7item.Modifier), v7item.Created, v7item.Modified);
                    v7item = null; 
                    ayaTypeTyped = null; v8item = null; postResult = null; //#72 free up memory a bit

                }
                catch (Exception ex) when (IsRecordProblem(ex))
                {
                    // Only exceptions accepted by IsRecordProblem are caught here; the record is
                    // reported and the loop continues, while any other exception ends the export.
                    RecordNotMoved(progress, "Loan item", ex);
                }
            }
            //--------------------------------

        }


    }
}
