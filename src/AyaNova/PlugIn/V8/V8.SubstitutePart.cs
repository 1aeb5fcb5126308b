using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace AyaNova.PlugIn.V8
{
    internal partial class V8
    {

		//SUBSTITUTE PART MANAGEMENT
		/*
		 The substitute part is special as it's created on demand the full id of the part is saved in memory
		 Greatly simplifies things because no need to lookup by name

		 */
		private long mSubstitutePartId = 0;
		private async Task<long> GetSubstituteId()
		{
			if (mSubstitutePartId != 0)
				return mSubstitutePartId;

			//create if not exists
			dynamic part = new JObject();
			part.name = MissingDataNamePrefix;
			part.partNumber = GetUniqueName(MissingDataNamePrefix);
			part.cost = 0;
			part.retail = 0;
			part.uPC = "";
			part.unitOfMeasure = "each";
			part.active = false;
			part.notes = "This part created by v8 migrate plugin so work order item part records with no (or no valid) selected part can be migrated to v8\r\nv7 allowed work order item part entry without a corresponding Part record but v8 does not\r\nThis part stands in for those missing parts from v7\r\n";

			List<string> tags = new List<string>();

			AddImportTag(tags);

			SetTags(part, tags);

			mSubstitutePartId = util.IdFromResponse(await util.PostAsync("part", part.ToString()));

			//check if v7 uses inventory and create records if so

#if (DEBUG)
			Debug.Assert(mSubstitutePartId > 0);
#endif

			if (V7UseInventory)
			{
				foreach (long id in Allv8WarehouseIds)
				{
					dynamic partInventoryItem = new JObject();
					partInventoryItem.description = "v8 migrate temporary initial inventory to allow migration";
					partInventoryItem.partId = mSubstitutePartId;
					partInventoryItem.partWarehouseId = id;
					partInventoryItem.quantity = 1000000000m;
					await util.PostAsync("part-inventory", partInventoryItem.ToString());
				}
			}
			return mSubstitutePartId;
		}

	}//eoc
}//eons
