using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace Selmemex
{
    [Transaction(TransactionMode.Manual)]
    class ChoosProject : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Projects();
            return Result.Succeeded;
        }

        // Lists the user's projects, lets the user choose one and keeps that project's token.
        public static async Task Projects()
        {
            IniFile ini = new IniFile(Export.GetDLLFolder() + "/exportbimit.ini");
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", Export.tokenBase + " " + Export.token);
                try
                {
                    HttpResponseMessage response = await client.GetAsync(ini.Read("Uri", "List"));
                    string responseString = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        Export.addLog("Error project list " + response.StatusCode.ToString());
                        TaskDialog.Show("Внимание", "Ошибка получения списка проектов");
                        return;
                    }
                    Export.listProjects = JArray.Parse(responseString);
                    Form1 form1 = new Form1();
                    if (form1.ShowDialog() != DialogResult.OK || form1.listBox1.SelectedIndex < 0)
                    {
                        return;
                    }
                    Export.addLog("Selected project: " + Export.projectName + " | " + Export.projectUuid);
                    response = await client.GetAsync(ini.Read("Uri", "Project").Replace("{uuid}", Export.projectUuid));
                    responseString = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        Export.addLog("Error project token " + response.StatusCode.ToString());
                        TaskDialog.Show("Внимание", "Ошибка получения токена проекта");
                        return;
                    }
                    Export.projectToken = (string)JObject.Parse(responseString)["token"];
                    Export.updatePanel(false, true, true);
                }
                catch (Exception e)
                {
                    Export.addLog("Project error: " + e.Message);
                    TaskDialog.Show("Ошибка", e.Message);
                }
            }
        }
    }
}
