/*
 * Migrates every part from the part pick list into v8 as JSON records, with one pass of the loop
 * per part. Each part is built as a dynamic JObject, with vendor ids looked up in the v7-to-v8 id
 * map, and is then posted. Its new id is stored in the crosswalk, and attachments, wiki and doc
 * links are added afterwards, with one PUT only when wiki or notes changed. The custom field
 * schema is exported once, before the loop, and the unique-name list is reset first, so
 * GetUniqueName starts fresh for this export. When V7UseInventory is set, each part also gets a
 * temporary stock entry in every v8 warehouse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARRATO.AyaNova.BLL;
using Newtonsoft.Json.Linq;

namespace AyaNova.PlugIn.V8
{
    internal partial class V8
    {
        private async Task ExportPartsAsync(ProgressForm progress)
        {
            //Reset the unique name list
            ResetUniqueNames();
            //Start export
            if (!progress.KeepGoing) return;
            progress.Op("Start Parts export");
            progress.SubOp("");
            string objectName = "Part";
            string partUDFAyaType = "Part";
            // A null result means parts have no custom field data, and the flag set from it
            // decides at the custom fields step whether customFields is filled at all.
            var customfieldData = ObjectHasCustomFieldDataToExport(objectName);
            bool exportHasCustomFieldData = customfieldData != null;
            //export work
            var customFieldFieldIds = await ExportCustomFieldSchema(customfieldData, objectName, partUDFAyaType);
            //Export
            var partList = PartPickList.GetAllParts();
            progress.Append($"Exporting {partList.Count} {objectName}s");
            // Fetched once, outside the loop, so each part only needs a lookup by id instead of a
            // server call.
            var unitOfMeasureList = UnitOfMeasurePickList.GetList(false);
            foreach (PartPickList.PartPickListInfo item in partList)
            {
                // Checked for each part, so a cancel stops between parts while the parts already
                // posted stay in v8.
                if (!progress.KeepGoing) return;
                try
                {
                    //record that export was started
                    RecordStarting(progress, "Part");
                    List<string> tags = new List<string>();
                    //provenance tag is much more reliable for re-imports
                    AddImportTag(tags);

                    Part v7part = Part.GetItem(item.ID);
                    TypeAndID partTypeAndID = new TypeAndID(RootObjectTypes.Part, v7part.ID);

                    // The dynamic JObject gains each JSON property when it is assigned. The
                    // duplicate check that follows runs before anything is posted, so a skipped
                    // part leaves no trace in v8.
                    dynamic v8part = new JObject();

                    //Blank part number or name is not allowed, and duplicates are not allowed
                    if (IsDuplicatev7v8IdMapItem(v7part.ID, v7part.PartNumber, progress))
                        continue;

                    // Example: part number "A100" and name "Bolt" give the name "A100 Bolt" when
                    // combined, or "A100" if the name is blank. When not combined, the name comes
                    // from the number and "Bolt" becomes the description.
                    if (PartNumberNameCombined)
                    {
                        if (string.IsNullOrWhiteSpace(v7part.Name))
                        {
                            v8part.name = GetUniqueName(v7part.PartNumber);
                        }
                        else
                        {
                            v8part.name = GetUniqueName(v7part.PartNumber + " " + v7part.Name);
                        }
                    }
                    else
                    {
                        v8part.name = GetUniqueName(v7part.PartNumber);
                        v8part.description = v7part.Name;
                    }

                    //V7 allowed blank part number and name, so if that's the case then make one
                    if (string.IsNullOrWhiteSpace(v8part.name.ToString()))
                        v8part.name = GetUniqueName("No name Part");


                    progress.SubOp("");
                    progress.Op(objectName + " " + v8part.partNumber + " " + v8part.name);
                    v8part.manufacturerId = await Getv7v8IdMapNullOk(v7part.ManufacturerID, RootObjectTypes.Vendor);
                    v8part.manufacturerNumber = v7part.ManufacturerNumber;
                    v8part.wholeSalerId = await Getv7v8IdMapNullOk(v7part.WholesalerID, RootObjectTypes.Vendor);
                    v8part.wholeSalerNumber = v7part.WholesalerNumber;
                    v8part.alternativeWholeSalerId = await Getv7v8IdMapNullOk(v7part.AlternativeWholesalerID, RootObjectTypes.Vendor);
                    v8part.alternativeWholeSalerNumber = v7part.AlternativeWholesalerNumber;
                    v8part.cost = v7part.Cost;
                    v8part.retail = v7part.Retail;
                    v8part.uPC = v7part.UPC;
                    //unit of measure lookup name
                    if (v7part.UnitOfMeasureID != Guid.Empty)
                    {
                        // The Contains guard keeps the indexer from being used with an id the list
                        // does not hold, and such a part is posted with no unitOfMeasure.
                        if (unitOfMeasureList.Contains(v7part.UnitOfMeasureID))
                            v8part.unitOfMeasure = unitOfMeasureList[v7part.UnitOfMeasureID].Name;
                    }

                    v8part.active = v7part.Active;

                    //   Notes
                    v8part.notes = v7part.Notes;

                    // The part category becomes a tag, so it must be added before SetTags copies
                    // the list onto the record.
                    TagFromv7Guid(v7part.PartCategoryID, tags);

                    SetTags(v8part, tags);


                    if (exportHasCustomFieldData)
                    {
                        v8part.customFields = CustomFieldData(v7part, customFieldFieldIds);
                    }


                    var response = await util.PostAsync("part", v8part);
                    // The new v8 id is needed for the crosswalk, the event log and the inventory
                    // entries below.
                    Int64 v8Id = util.IdFromResponse(response);

                    //crosswalk
                    Addv7v8IdMap(v7part.ID, v8Id);
                    //Export other things

                    //File attachments
                    await ExportAttachments(partTypeAndID, progress, util.AyaType.Part);

                    bool repost = false;
                    // The working object is swapped for the record the server returned, so a later
                    // PUT sends back that stored record plus any wiki or notes changes.
                    v8part = response.ObjectResponse["data"];

                    //WIKI
                    if (WikiPage.HasWiki(v7part.ID))
                    {
                        //contains html so migrate this to the wiki
                        v8part.wiki = await GetWikiContent(partTypeAndID);
                        repost = true;
                    }

                    //Docs
                    //Import docs to Part notes as links, appended to any existing notes
                    string docNotes = await ExportDocs(partTypeAndID, v7part.Docs, progress, util.AyaType.Part);
                    if (!string.IsNullOrEmpty(docNotes))
                    {
                        // Example: the notes "Check stock" become "Check stock", a newline, a
                        // dashed divider line, a newline and then the doc links.
                        v8part.notes = v8part.notes + "\n" + "-----------------" + "\n" + docNotes;
                        repost = true;
                    }

                    //only do this if we either migrated to notes or wiki, otherwise skip it because it's unnecessary
                    if (repost)
                    {
                        // Wiki and doc notes together still cost only one PUT, and a part with
                        // neither makes no second call.
                        await util.PutAsync("part", v8part);
                    }

                    //Event log
                    await util.EventLog(util.AyaType.Part, v8Id, await Getv7v8UserIdAlwaysNoFailSubstituteIfNecessary(v7part.Creator), await Getv7v8UserIdAlwaysNoFailSubstituteIfNecessary(v7part.Modifier), v7part.Created, v7part.Modified);
                    //Part inventory
                    if (V7UseInventory)
                    {
                        // Each warehouse gets an entry of 1,000,000,000 units of this part, marked
                        // in its description as temporary migration stock.
                        progress.SubOp("Creating temp opening inventory for part in all warehouses");
                        //make a huge initial inventory for every item

                        //Save in each warehouse
                        foreach (Int64 warehouseId in Allv8WarehouseIds)
                        {

                            dynamic partInventoryItem = new JObject();
                            partInventoryItem.description = "v8 migrate temporary initial inventory to allow migration";
                            partInventoryItem.partId = v8Id;
                            partInventoryItem.partWarehouseId = warehouseId;
                            partInventoryItem.quantity = 1000000000M;
                            await util.PostAsync("part-inventory", partInventoryItem.ToString());
                        }
                    }
                }
                catch (Exception ex) when (IsRecordProblem(ex))
                {
                    // Only exceptions that IsRecordProblem accepts are caught here. The part is
                    // reported as not moved and the loop goes on, while any other exception ends
                    // the whole export.
                    RecordNotMoved(progress, "Part", ex);
                }
            }
        }
    }
}
