using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Selmemex
{
    // The project's models on the portal, reached with the project's token.
    class ChoosModel
    {
        private static HttpClient Client()
        {
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("X-TOKEN-KEY", Export.projectToken);
            return client;
        }

        public static async Task Modlist()
        {
            IniFile ini = new IniFile(Export.GetDLLFolder() + "/exportbimit.ini");
            Export.listModels = null;
            try
            {
                using (HttpClient client = Client())
                {
                    HttpResponseMessage response = await client.GetAsync(ini.Read("Uri", "Models") + "?showArchived=" + ini.Read("ShowArchived", "Models"));
                    string responseString = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        Export.listModels = JArray.Parse(responseString);
                    }
                    else
                    {
                        Export.addLog("Error models " + response.StatusCode.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Export.addLog("Models error: " + e.Message);
            }
        }

        // The branch of the chosen model with this title, or null.
        public static async Task SubModlist(string title)
        {
            await Modlist();
            JToken model = Export.listModels?.FirstOrDefault(m => (string)m["parentUuid"] == Export.modelUuid && (string)m["title"] == title);
            Export.subModelUuid = (string)model?["uuid"];
        }

        public static async Task AddModel(string uri)
        {
            using (HttpClient client = Client())
            {
                HttpResponseMessage response = await client.PostAsync(uri, new StringContent(""));
                Export.addModellUuid = await response.Content.ReadAsStringAsync();
                Export.addLog("Add model " + response.StatusCode.ToString() + ": " + Export.addModellUuid);
            }
        }
    }
}
