/*
 * Copies the v7 inventory flag into the server's global business settings by reading them,
 * changing one field and writing them back, and looks up a user group's id by name through the
 * same API helper.
 */
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AyaNova.PlugIn.V8
{
    partial class V8
    {
        private async Task MigrateGlobalBizSettings(ProgressForm progress)
        {
            // Skips all work once the progress form signals to stop.
            if (progress.KeepGoing)
            {
                if (V7UseInventory) progress.Append("Info: v7 Use inventory is Active and will be migrated");
                else progress.Append("Info: v7 Use inventory is OFF, not migrating inventory");

                // The whole settings object is fetched so the PUT sends every other field back
                // exactly as read, with only useInventory changed.
                dynamic jGbs = (await util.GetAsync("global-biz-setting")).ObjectResponse["data"];
                jGbs.useInventory = V7UseInventory;
                await util.PutAsync("global-biz-setting", jGbs);
            }
        }


        private async Task<long> getUserGroupId(string usergroupName, ProgressForm progress, FbConnection cn, dynamic jGbs)
        {



            var apiResponse = await util.GetAsync("user-group");
            if (apiResponse.IsSuccess)
            {

                dynamic jResponse = apiResponse.ObjectResponse;
                dynamic jUserGroups = jResponse["data"];

                if (jUserGroups.Count > 0)
                {
                    foreach (dynamic jUserGroup in jUserGroups)
                    {
                        // Names must match exactly, including case, and the first matching group's
                        // id is returned.
                        if (jUserGroup["name"].ToString() == usergroupName) return jUserGroup["id"];
                    }
                }
            }
            // A result of 0 means either no matching name or a failed request.
            return 0;
        }
    }
}
