using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FirebirdSql.Data.FirebirdClient;
using GARRATO.AyaNova.BLL;
using GARRATO.Data;

namespace AyaNova.PlugIn.V8
{
    partial class V8
    {
        //returns v8 map ID for a v7 id (rates) 
        //Mostly used for getting the id only
        //BUT if you pass in mustExist = true and it doesn't exist, it'll create a blank record of the same type
        //for workorderitems that expect a service or travel rate ID but don't actually exist in the original v7
        //and return the id of this new one instead to use 
        async Task<long?> GetServiceOrTravelRateId(Guid rateId, bool mustExist, bool wantTravel)
        {
            //dbnull and not existing in v7 is same thing
            if (mustExist == false && rateId == Guid.Empty)
                return null;

            //First lets check the lists to see if it's already there in cache
            //desired type
            if (wantTravel == false)
            {
                // The wanted kind's map is checked first, so an id mapped under both kinds returns
                // the wanted kind's id and never makes another copy.
                if (ServiceRateMap.ContainsKey(rateId))
                    return ServiceRateMap[rateId];
                //if not, maybe it's there under the opposite kind if the rate needs replacing with a dufault and we're looking for a servicerate but it was initially 
                //imported as a travel rate
                if (TravelRateMap.ContainsKey(rateId))
                {

                    // Found only under the other kind: fetch that travel rate and post a copy of
                    // it as a service rate.
                    var response = await util.GetAsync("travel-rate/" + TravelRateMap[rateId].ToString());

                    dynamic v8record = response.ObjectResponse["data"];
                    // The copy is inactive; the travel rate it came from is not changed.
                    v8record.active = false;
                    v8record.notes = v8record.notes + "\n### V8 Migrate note: This record created automatically by v8 migrate because a migrated record is using this as a Service rate but it's currently a Travel rate in v7";
                    //remove the id and concurrency
                    v8record.Remove("id");
                    // The id and concurrency token are dropped so the post makes a separate record
                    // instead of carrying the travel rate's identity.
                    v8record.Remove("concurrency");
                    //put to v8 server
                    long newrateid = util.IdFromResponse(await util.PostAsync("service-rate", v8record.ToString()));
                    //add to cache
                    ServiceRateMap.Add(rateId, newrateid);
                    // Now cached under the service map, so a later call for this id returns at the
                    // first check instead of posting a second copy.
                    return newrateid;
                }



                //if we need it to exist but it doesn't, then create a dummy and add it to the database and return new id				
                if (mustExist)
                    return await Getv7v8IdMap(rateId, GARRATO.AyaNova.BLL.RootObjectTypes.Rate, true, true, 1);


                // Without mustExist, an id mapped under neither kind gives null.
                return null;
            }


            //desired type
            if (TravelRateMap.ContainsKey(rateId))
                return TravelRateMap[rateId];
            //if not, maybe it's there under the opposite kind if the rate needs replacing with a dufault and we're looking for a travelrate but it was initially 
            //imported as a service rate
            if (ServiceRateMap.ContainsKey(rateId))
            {
                //get the record
                long newRate = ServiceRateMap[rateId];
                var response = await util.GetAsync("service-rate/" + newRate.ToString());

                dynamic v8record = response.ObjectResponse["data"];
                v8record.active = false;
                v8record.notes = v8record.notes + "\n### V8 Migrate note: This record created automatically by v8 migrate because a migrated record is using this as a Travel rate but it's currnetly a Service rate in v7";
                //remove the id and concurrency
                v8record.Remove("id");
                v8record.Remove("concurrency");
                //put to v8 server
                long newrateid = util.IdFromResponse(await util.PostAsync("travel-rate", v8record.ToString()));
                //add to cache
                TravelRateMap.Add(rateId, newrateid);
                // Now cached under the travel map, so a later call for this id returns this copy
                // instead of posting another.
                return newrateid;
            }
            //if need it to exist but it doesn't, then create a dummy and add it to the database and return new id				
            if (mustExist)
                return await Getv7v8IdMap(rateId, GARRATO.AyaNova.BLL.RootObjectTypes.Rate, true, true, 0);

            return null;
        }
    }
}
