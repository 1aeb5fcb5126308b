using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using GARRATO.Profile;
using GARRATO.AyaNova.BLL;




using ReverseMarkdown;

namespace AyaNova.PlugIn.V8
{
    partial class V8
    {
        public async Task MigrateGlobalRegionalWIKI(ProgressForm progress)
        {
            progress.Append("Export Global / Regional WIKI");
            // Checked before any record is created, so a stopped job leaves nothing half-made in
            // the new system.
            if (!progress.KeepGoing)
                return;

            progress.Op("Start Global / Regional WIKI page export");
            //GLOBAL WIKI    
            //NOTE that v7 doesn't have user links in global wiki, it has just one page, which will attach to the
            //generic "user" object type
            progress.SubOp("Global WIKI check");
            // No user record is made when there is no global page.
            if (WikiPage.HasWiki(Address.GlobalAddressID))
            {
                progress.SubOp("Global WIKI exists, migrating to special User account");
                //create the user to record the wiki
                dynamic postdata = new JObject();
                postdata.name = "zV8Migrate GLOBAL_WIKI_REPOSITORY";
                postdata.active = false;
                postdata.userType = 2;
                postdata.roles = 0;
                // Random sign-in details, because the account is inactive with no roles and is
                // only a holder for the page.
                postdata.login = util.RandomString();
                postdata.password = util.RandomString();
                postdata.notes = "This record created by V8Migrate utility to contain the AyaNova 7 Global WIKI which has no corresponding place in v8";
                var response = await util.PostAsync("user", postdata);
                long newID = util.IdFromResponse(response);
                //keep track to re-associate old Global GUID to new entity
                Addv7v8IdMap(Address.GlobalAddressID, newID);
                //grab all attachments for the wiki and associate it with the WIKI
                TypeAndID ttr = new TypeAndID(RootObjectTypes.Global, Address.GlobalAddressID);
                // The holding user must already exist, because each attachment is placed on it as
                // a User-type record.
                await ExportAttachments(ttr, progress, util.AyaType.User);
                // The record returned by the create call is sent back whole with only the wiki
                // text set, so every other field stays as created.
                dynamic jwiki = response.ObjectResponse["data"];
                jwiki.wiki = await GetWikiContent(ttr);
                await util.PutAsync("user", jwiki);
            }


            //REGIONAL WIKIS
            //NOTE that v7 doesn't have user links in regional wiki, but it has one page per region, each will attach to the
            //generic "user" object type
            RegionList regions = RegionList.GetList(string.Empty);
            progress.SubOp("Regional WIKI checks");
            foreach (RegionList.RegionListInfo region in regions)
            {
                if (!progress.KeepGoing) return;
                // The region's ID is used as the wiki owner ID, the same one the holding user is
                // mapped to below.
                if (WikiPage.HasWiki(region.LT_Region_Label_Name.Value))
                {
                    //Add this one
                    progress.SubOp("Region " + region.LT_Region_Label_Name.Display + " WIKI exists, migrating to special User account");
                    //create the user to record the wiki
                    dynamic postdata = new JObject();
                    postdata.name = "zV8Migrate REGION_WIKI_REPOSITORY_" + region.LT_Region_Label_Name.Display;
                    postdata.active = false;
                    postdata.userType = 2;
                    postdata.roles = 0;
                    postdata.login = util.RandomString();
                    postdata.password = util.RandomString();
                    postdata.notes = "This record created by V8Migrate utility to contain the AyaNova 7 Regional WIKI which has no corresponding place in v8";
                    var response = await util.PostAsync("user", postdata);
                    long newID = util.IdFromResponse(response);
                    //keep track to re-associate old Region GUID to new entity
                    Addv7v8IdMap(region.LT_Region_Label_Name.Value, newID);
                    //grab all attachments for the wiki and associate it with the WIKI
                    TypeAndID ttr = new TypeAndID(RootObjectTypes.Region, region.LT_Region_Label_Name.Value);
                    await ExportAttachments(ttr, progress, util.AyaType.User);
                    dynamic jwiki = response.ObjectResponse["data"];
                    jwiki.wiki = await GetWikiContent(ttr);
                    await util.PutAsync("user", jwiki);
                }
            }
        }
    }


}
