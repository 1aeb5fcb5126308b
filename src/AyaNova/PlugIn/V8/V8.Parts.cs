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
        /// <summary>
        /// Moves every part to the new server one at a time; a part that fails with a record
        /// problem is logged and skipped, and any other exception ends the whole export.
        /// </summary>
        private async Task ExportPartsAsync(ProgressForm progress)
        {
            //Reset the unique name list
            ResetUniqueNames();
            //Start export
            if (!progress.KeepGoing) return;
            progress.Op("Start Parts export");
            progress.SubOp("");
            string objectName = "Part";
            string plural = "Part";
            var customfieldData = ObjectHasCustomFieldDataToExport(objectName);
            bool exportHasCustomFieldData = customfieldData != null;
            //export work
            var customFieldFieldIds = await ExportCustomFieldSchema(customfieldData, objectName, plural);
            //Export
            var poco = PartPickList.GetAllParts();
            progress.Append($"Exporting {poco.Count} {objectName}s");
            var unitOfMeasureList = UnitOfMeasurePickList.GetList(false);
            foreach (PartPickList.PartPickListInfo item in poco)
            {
                if (!progress.KeepGoing) return;
                try
                {
                    //record that export was started
                    RecordStarting(progress, "Part");
                    List<string> tags = new List<string>();
                    //provenance tag is much more reliable for re-imports
                    AddImportTag(tags);

                    // The pick list only supplies IDs, so the full record is loaded here for the
                    // fields below.
                    Part pocoDetail = Part.GetItem(item.ID);
                    TypeAndID pocoTypeAndID = new TypeAndID(RootObjectTypes.Part, pocoDetail.ID);

                    dynamic v8subItem = new JObject();

                    //Blank part number or name is not allowed, and duplicates are not allowed
                    if (IsDuplicatev7v8IdMapItem(pocoDetail.ID, pocoDetail.PartNumber, progress))
                        continue;

                    // When combined, the name becomes "number name", or just the number if the
                    // name is blank; otherwise the number is the name and the old name goes to
                    // description.
                    if (PartNumberNameCombined)
                    {
                        if (string.IsNullOrWhiteSpace(pocoDetail.Name))
                        {
                            v8subItem.name = GetUniqueName(pocoDetail.PartNumber);
                        }
                        else
                        {
                            v8subItem.name = GetUniqueName(pocoDetail.PartNumber + " " + pocoDetail.Name);
                        }
                    }
                    else
                    {
                        v8subItem.name = GetUniqueName(pocoDetail.PartNumber);
                        v8subItem.description = pocoDetail.Name;
                    }

                    //V7 allowed blank part number and name, so if that's the case then make one
                    if (string.IsNullOrWhiteSpace(v8subItem.name.ToString()))
                        v8subItem.name = GetUniqueName("No name Part");


                    progress.SubOp("");
                    progress.Op(objectName + " " + v8subItem.partNumber + " " + v8subItem.name);
                    // Vendor links must be mapped to new IDs, so vendors have to be exported
                    // before parts; an unmapped or empty vendor becomes null instead of failing.
                    v8subItem.manufacturerId = await Getv7v8IdMapNullOk(pocoDetail.ManufacturerID, RootObjectTypes.Vendor);
                    v8subItem.manufacturerNumber = pocoDetail.ManufacturerNumber;
                    v8subItem.wholeSalerId = await Getv7v8IdMapNullOk(pocoDetail.WholesalerID, RootObjectTypes.Vendor);
                    v8subItem.wholeSalerNumber = pocoDetail.WholesalerNumber;
                    v8subItem.alternativeWholeSalerId = await Getv7v8IdMapNullOk(pocoDetail.AlternativeWholesalerID, RootObjectTypes.Vendor);
                    v8subItem.alternativeWholeSalerNumber = pocoDetail.AlternativeWholesalerNumber;
                    v8subItem.cost = pocoDetail.Cost;
                    v8subItem.retail = pocoDetail.Retail;
                    v8subItem.uPC = pocoDetail.UPC;
                    //unit of measure lookup name
                    if (pocoDetail.UnitOfMeasureID != Guid.Empty)
                    {
                        // A unit of measure that is no longer in the list is dropped rather than
                        // failing the part.
                        if (unitOfMeasureList.Contains(pocoDetail.UnitOfMeasureID))
                            v8subItem.unitOfMeasure = unitOfMeasureList[pocoDetail.UnitOfMeasureID].Name;
                    }

                    v8subItem.active = pocoDetail.Active;

                    //   Notes
                    v8subItem.notes = pocoDetail.Notes;

                    // The part category is carried over as a tag rather than as its own field.
                    TagFromv7Guid(pocoDetail.PartCategoryID, tags);

                    SetTags(v8subItem, tags);


                    if (exportHasCustomFieldData)
                    {
                        v8subItem.customFields = CustomFieldData(pocoDetail, customFieldFieldIds);
                    }


                    // The new ID from this post is needed for the crosswalk, the event log and the
                    // inventory below, so it has to come first.
                    var response = await util.PostAsync("part", v8subItem);
                    Int64 v8Id = util.IdFromResponse(response);

                    //crosswalk
                    Addv7v8IdMap(pocoDetail.ID, v8Id);
                    //Export other things

                    //File attachments
                    await ExportAttachments(pocoTypeAndID, progress, util.AyaType.Part);

                    bool usedWikiAsNotes = false;
                    // Later edits are made to the saved object returned by the server, not the one
                    // that was posted, so the update sends back the server's full current copy.
                    v8subItem = response.ObjectResponse["data"];

                    //WIKI
                    if (WikiPage.HasWiki(pocoDetail.ID))
                    {
                        //contains html so migrate this to the wiki
                        v8subItem.wiki = await GetWikiContent(pocoTypeAndID);
                        // The flag also covers document links, so the part is only updated when
                        // wiki or docs actually changed it.
                        usedWikiAsNotes = true;
                    }

                    //Docs
                    //Import docs to Part notes as links, appended to any existing notes
                    string notes2 = await ExportDocs(pocoTypeAndID, pocoDetail.Docs, progress, util.AyaType.Part);
                    if (!string.IsNullOrEmpty(notes2))
                    {
                        // Doc links go after the existing notes, below a dashed divider line.
                        v8subItem.notes = v8subItem.notes + "\n" + "-----------------" + "\n" + notes2;
                        usedWikiAsNotes = true;
                    }

                    //only do this if we either migrated to notes or wiki, otherwise skip it because it's unnecessary
                    if (usedWikiAsNotes)
                    {
                        // The second write is needed because wiki and doc content can only be
                        // built after the part exists and has an ID.
                        await util.PutAsync("part", v8subItem);
                    }

                    //Event log
                    await util.EventLog(util.AyaType.Part, v8Id, await Getv7v8UserIdAlwaysNoFailSubstituteIfNecessary(pocoDetail.Creator), await Getv7v8UserIdAlwaysNoFailSubstituteIfNecessary(pocoDetail.Modifier), pocoDetail.Created, pocoDetail.Modified);
                    //Part inventory
                    if (V7UseInventory)
                    {
                        // The opening stock is a placeholder that lets later migrated records draw
                        // on the part without running out of stock.
                        progress.SubOp("Creating temp opening inventory for part in all warehouses");
                        //make a huge initial inventory for every item

                        //Save in each warehouse
                        foreach (Int64 warehouseId in Allv8WarehouseIds)
                        {

                            dynamic partInventoryItem = new JObject();
                            partInventoryItem.description = $"v8 migrate temporary initial inventory to allow migration";
                            partInventoryItem.partId = v8Id;
                            partInventoryItem.partWarehouseId = warehouseId;
                            // One billion units in each warehouse, so a part in three warehouses
                            // gets three inventory records of 1,000,000,000 each.
                            partInventoryItem.quantity = 1000000000M;
                            await util.PostAsync("part-inventory", partInventoryItem.ToString());
                        }
                    }
                }
                catch (Exception ex) when (IsRecordProblem(ex))
                {
                    // Only a failure in this one record is caught here, so the rest of the parts
                    // still move.
                    RecordNotMoved(progress, "Part", ex);
                }
            }
        }
    }
}
