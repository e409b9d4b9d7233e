/*
 * Runs a Revit command that collects the user's credentials in a dialog and signs in to a web
 * portal in three HTTP steps, then switches the ribbon panel to its logged-in state. Execute
 * stores the Revit application and active document in Export's static fields and prefills Form2
 * from the ini file in the DLL folder. After the dialog closes, it starts LogIn only if
 * Export.username and Export.password are both set. oauthSelmemex posts the credentials, posts
 * OAuth parameters to the returned Location, pulls the code from the second Location and exchanges
 * it for an access token. The token is stored in Export only when TestToken finds it unexpired;
 * Ini writes default endpoints for any missing ini key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selmemex
{
    /// <summary>
    /// In manual mode Revit opens no transaction around Execute, so any model change would have to
    /// start its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    class Login : IExternalCommand
    {
        /// <summary>
        /// Always returns Succeeded, even when the dialog is cancelled; the outcome is reported
        /// through dialogs and the panel state instead.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Export.app = commandData.Application;
            // versionRevit is assigned before doc, so a missing active document (ActiveUIDocument
            // null) still leaves the version set; only doc falls back to null.
            try
            {
                Export.versionRevit = Int32.Parse(commandData.Application.Application.VersionNumber);
                Export.doc = commandData.Application.ActiveUIDocument.Document;
            }
            catch
            {
                Export.doc = null;
            }

            Form2 form2 = new Form2();
            // The same ini file is read by oauthSelmemex and filled with defaults by Ini.
            IniFile ini = new IniFile(Export.GetDLLFolder() + "/exportbimit.ini");
            string temp_username = ini.Read("Username", "Step1");
            // Unprotect yields "" on any failure, so a password that cannot be decrypted sends the
            // form down the else branch with nothing prefilled.
            string temp_password = Unprotect(ini.Read("Password", "Step1"));
            if (temp_username != "" && temp_password != "")
            {
                form2.textBox1.Text = temp_username;
                form2.textBox2.Text = temp_password;
            form2.checkBox1.Checked = true;
            }
            else
            {
                form2.checkBox1.Checked = false;
            }
            form2.textBox1.Focus();
            // ShowDialog blocks until Form2 closes; the check below then relies on Export.username
            // and Export.password having been set, and either being null counts as a cancel.
            form2.ShowDialog();

            if (Export.username != null && Export.password != null)
            {
                // Execute does not wait for this Task, so it returns while the HTTP steps continue
                // after each await.
                LogIn();
            }
            else
            {
                TaskDialog.Show("Ошибка авторизации", "Операция отменена!");
            }
     
            return Result.Succeeded;
        }

        // The remembered password is kept encrypted for the Windows user (Form2 writes it); one
        // that does not decrypt is not offered.
        private static string Unprotect(string password)
        {
            // Reverses Base64 then DPAPI for the current Windows user with no extra entropy, and
            // reads the result as UTF-8; invalid Base64, a null input or a blob from another user
            // throws and is turned into "".
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(password), null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Serialized by JsonConvert as the step 3 body, so the lower-case property names become
        /// the JSON keys "redirect" and "token".
        /// </summary>
        private class Tokens
        {
            public string redirect { get; set; } = "";
            public string token { get; set; } = "";
        }

        /// <summary>
        /// oauthSelmemex clears both token fields first, so they are non-null here only when step 3
        /// produced a token that passed validation; each failure path sets the panel itself with
        /// updatePanel(true, false, false).
        /// </summary>
        public async Task LogIn()
        {
            await oauthSelmemex();
            if (Export.token != null && Export.tokenBase != null)
            {
                Export.updatePanel(false, true, false);
            }
        }

        /// <summary>
        /// Writes the string with StreamWriter's default UTF-8 encoding and rewinds to position 0
        /// so the reader starts at the beginning; the writer is left undisposed because disposing
        /// it would close the stream, which the caller owns.
        /// </summary>
        public static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Collects names depth-first in post-order, each child's descendants before the child
        /// itself, and leaves out the parent's own name; for children A (with child A1) and B the
        /// result is [A1, A, B]. A null parent or null Childs gives an empty list.
        /// </summary>
        private static List<string> getChildName(dynamic Parent)
        {
            List<string> list = new List<string>();
            if (Parent != null)
            {
                if (Parent.Childs != null)
                {
                    foreach (var d in Parent.Childs)
                    {
                        var t = getChildName(d);
                        foreach (var x in t)
                        {
                            list.Add(x);
                        }
                        list.Add((string)d.Name);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Writes a default only when the key is absent, so values edited in the file are kept; the
        /// login steps read the Step1, Step2 and Step3 keys written here.
        /// </summary>
        public static void Ini()
        {
            IniFile ini = new IniFile(Export.GetDLLFolder() + "/exportbimit.ini");
            if (!ini.KeyExists("Uri", "Step1"))
            {
                ini.Write("Uri", "https://www.bim-portal.example/authserver/login", "Step1");
            }
            if (!ini.KeyExists("Uri", "Step2"))
            {
                ini.Write("Uri", "oauth/authorize", "Step2");
            }
            if (!ini.KeyExists("Redirect_uri", "Step2"))
            {
                ini.Write("Redirect_uri", "https://www.bim-portal.example/login", "Step2");
            }
            if (!ini.KeyExists("Client_id", "Step2"))
            {
                ini.Write("Client_id", "YOUR_CLIENT_ID", "Step2");
            }
            if (!ini.KeyExists("Prompt_force", "Step2"))
            {
                ini.Write("Prompt_force", "1", "Step2");
            }
            if (!ini.KeyExists("Scope", "Step2"))
            {
                ini.Write("Scope", "read write", "Step2");
            }
            if (!ini.KeyExists("Response_type", "Step2"))
            {
                ini.Write("Response_type", "code", "Step2");
            }
            if (!ini.KeyExists("Uri", "Step3"))
            {
                ini.Write("Uri", "https://www.bim-portal.example/pirsbim/oauth/social/portal", "Step3");
            }
            if (!ini.KeyExists("Redirect_uri", "Step3"))
            {
                ini.Write("Redirect_uri", "https://www.bim-portal.example/login", "Step3");
            }
            if (!ini.KeyExists("Uri", "List"))
            {
                ini.Write("Uri", "https://www.bim-portal.example/pirsbim/projects/mylist", "List");
            }
            if (!ini.KeyExists("Uri", "Folder"))
            {
                ini.Write("Uri", "https://www.bim-portal.example/pirsbim/projects/folders", "Folder");
            }
            if (!ini.KeyExists("Uri", "Project"))
            {
                // The {uuid}, {modeluuid}, {title} and {parentUuid} placeholders are stored as
                // literal text for the code that reads these keys to replace.
                ini.Write("Uri", "https://www.bim-portal.example/pirsbim/projects/{uuid}/token", "Project");
            }
            if (!ini.KeyExists("Uri", "Export"))
            {
                ini.Write("Uri", "https://www.bim-portal.example/api/models/{modeluuid}/revision", "Export");
            }
            if (!ini.KeyExists("Path", "Export"))
            {
                // Both export paths default to an IFC subfolder beside the DLL.
                ini.Write("Path", Export.GetDLLFolder() + "\\IFC", "Export");
            }
            if (!ini.KeyExists("PathPacket", "Export"))
            {
                ini.Write("PathPacket", Export.GetDLLFolder() + "\\IFC", "Export");
            }
            if (!ini.KeyExists("Uri_Batch", "Export"))
            {
                ini.Write("Uri_Batch", "https://www.bim-portal.example/api/models/revision", "Export");
            }
            if (!ini.KeyExists("Uri_Pdf", "Export"))
            {
                ini.Write("Uri_Pdf", "https://www.bim-portal.example/api/drawings/{modeluuid}", "Export");
            }
            if (!ini.KeyExists("Uri_Batch_Pdf", "Export"))
            {
                ini.Write("Uri_Batch_Pdf", "https://www.bim-portal.example/api/drawings", "Export");
            }
            if (!ini.KeyExists("Uri", "Models"))
            {
                ini.Write("Uri", "https://www.bim-portal.example/api/models", "Models");
            }
            if (!ini.KeyExists("ShowArchived", "Models"))
            {
                ini.Write("ShowArchived", "false", "Models");
            }
            if (!ini.KeyExists("AddRoot", "Models"))
            {
                ini.Write("AddRoot", "https://www.bim-portal.example/api/project/addmodel/{title}", "Models");
            }
            if (!ini.KeyExists("AddBranch", "Models"))
            {
                ini.Write("AddBranch", "https://www.bim-portal.example/api/project/addmodel/{parentUuid}/{title}", "Models");
            }
            if (!ini.KeyExists("Uri", "Logo"))
            {
                ini.Write("Uri", "https://www.bim-portal.example", "Logo");
            }
        }

        /// <summary>
        /// Each step logs and returns at its first failure, so later steps never run with a missing
        /// Location; exceptions are shown in a dialog without calling updatePanel.
        /// </summary>
        public static async Task oauthSelmemex()
        {
            Export.token = null;
            Export.tokenBase = null;
            IniFile ini = new IniFile(Export.GetDLLFolder() + "/exportbimit.ini");
            //отправить POST-запрос с логином и паролем пользователя.
            //Ответ придет в виде редиректа 302, с заголовком Location – дальнейший адрес для POST-запроса.
            HttpClientHandler httpClientHandler = new HttpClientHandler()
            {
                AllowAutoRedirect = false
            };
            // The handler above does not follow redirects, so the 302 responses reach this code
            // and their Location headers can be read; the HttpClient disposes that handler when
            // the using block ends. One client is kept for all three steps, so cookies set by an
            // earlier step go out with later requests.
            using (HttpClient client = new HttpClient(httpClientHandler))
            {
                string step1_location = null;
                string step2_location = null;
                HttpContent content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", Export.username ),
                    new KeyValuePair<string, string>("password", Export.password)
                });

                HttpResponseMessage response;
                try
                {
                    Export.addLog("Content: username = " + Export.username);
                    response = await client.PostAsync(ini.Read("Uri", "Step1"), content);
                    string responseString = await response.Content.ReadAsStringAsync();
                    if (responseString != "")
                    {
                        Export.addLog("responseString = " + responseString);
                    }

                    // The flow needs a redirect, so a success status is treated as a failure and
                    // the redirect case is looked for among non-success responses; a Location
                    // containing "login?error" marks rejected credentials.
                    if (!response.IsSuccessStatusCode)
                    {
                        if (response.StatusCode.ToString() == "Redirect" && !response.Headers.Location.ToString().Contains("login?error"))
                        {
                            Export.addLog("Step1 Status: " + response.StatusCode.ToString());
                            // Any http scheme is rewritten to https, and the result becomes the
                            // prefix of the step 2 URL, which is joined with no separator: a
                            // Location ending ".../authserver/" plus "oauth/authorize" gives
                            // ".../authserver/oauth/authorize".
                            step1_location = response.Headers.Location.ToString().Replace("http://", "https://");
                            Export.addLog("Step1 Location: " + step1_location);
                        }
                        else
                        {
                            Export.updatePanel(true, false, false);
                            Export.addLog("Error step 1 " + response.StatusCode.ToString());
                            TaskDialog.Show("Внимание", "Ошибка авторизации, шаг 1");
                            return;
                        }
                    }
                    else
                    {
                        Export.updatePanel(true, false, false);
                        Export.addLog("Error step 1 " + response.StatusCode.ToString());
                        TaskDialog.Show("Внимание", "Ошибка авторизации, шаг 1");
                        return;
                    }
                }
                catch(Exception e)
                {
                    // A network error or a redirect without a Location header
                    // (NullReferenceException) ends up here.
                    Export.addLog("Login step1 error: " + e.Message);
                    TaskDialog.Show("Ошибка", e.Message);
                    return;
                }
             
                //отправить POST-запрос
                //Responce Code 302; Response Path - login?error
                //content2
                //client_id - На всех стендах одинаковый
                //1 = prompt_force
                //read write = scope
                //code = response_type
                //Заголовок: Content-Type: application/x-www-form-urlencoded
                HttpContent content2 = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("client_id", ini.Read("Client_id", "Step2")),
                    new KeyValuePair<string, string>("prompt_force", ini.Read("Prompt_force", "Step2")),
                    new KeyValuePair<string, string>("scope", ini.Read("Scope", "Step2")),
                    new KeyValuePair<string, string>("response_type", ini.Read("Response_type", "Step2")),
                    new KeyValuePair<string, string>("redirect_uri", ini.Read("Redirect_uri", "Step2"))
                });
                try
                {
                    // FormUrlEncodedContent keeps its bytes in memory, so reading it for the log
                    // does not prevent it from being sent below.
                    string cont2 = await content2.ReadAsStringAsync();
                    Export.addLog("Content2 = " + cont2);

                    response = await client.PostAsync(step1_location + ini.Read("Uri", "Step2"), content2);
                    string responseString = await response.Content.ReadAsStringAsync();
                    if (responseString != "")
                    {
                        Export.addLog("responseString2 = " + responseString);
                    }
              
                    if (!response.IsSuccessStatusCode)
                    {
                        // Same rule as step 1: only a "Redirect" status whose Location is not a
                        // login error moves on.
                        if (response.StatusCode.ToString() == "Redirect" && !response.Headers.Location.ToString().Contains("login?error"))
                        {
                            Export.addLog("Step2 Status: " + response.StatusCode.ToString());
                            step2_location = response.Headers.Location.ToString().Replace("http://", "https://");
                            Export.addLog("Step2 Location received");
                        }
                        else
                        {
                            Export.updatePanel(true, false, false);
                            Export.addLog("Error step 2 " + response.StatusCode.ToString());
                            TaskDialog.Show("Внимание", "Ошибка авторизации, шаг 2");
                            return;
                        }
                    }
                    else
                    {
                        Export.updatePanel(true, false, false);
                        Export.addLog("Error step 2 " + response.StatusCode.ToString());
                        TaskDialog.Show("Внимание", "Ошибка авторизации, шаг 2");
                        return;
                    }
                }
                catch (Exception e)
                {
                    Export.addLog("Login step2 error: " + e.Message);
                    TaskDialog.Show("Ошибка", e.Message);
                    return;
                }

                //Из заголовка Location берем code=...
                string code = null;
                // The first group is greedy, so the last group holds everything after the last
                // "code=", including any parameters that follow it; ".../login?code=cPTrMG" yields
                // "cPTrMG". Without a match, code stays null.
                Regex regex = new Regex(@"(.*)code=(.*)");
                Match match = regex.Match(step2_location);
                if (match.Success)
                {
                    code = match.Groups[match.Groups.Count - 1].Value;
                }

                //step 3
                //отправить POST-запрос application/json    
                //{
                //  "redirect": "https://www.bim-portal.example/login",
                //  "token": "cPTrMG"
                //}
                //и получить
                //{
                //  "access_token": "eyJhbG...",
                //  "token_type": "bearer",
                //  "expires_in": 2591999,
                //  "scope": "read write",
                //  "oauthUuid": "c1c6cedb-7e0b-4f57-bd70-4d9f43ef33d1",
                //  "fio": "..."
                //}
                try
                {
                    // A null code is serialized as JSON null and is left to the server to reject.
                    Tokens tokens = new Tokens { redirect = ini.Read("Redirect_uri", "Step3"), token = code };
                    Export.addLog("Redirect = " + tokens.redirect);
                    Export.addLog("Token received = " + (!string.IsNullOrEmpty(tokens.token)).ToString());

                    // Unlike step 2, this URL comes entirely from the ini file rather than from a
                    // Location header.
                    response = await client.PostAsync(ini.Read("Uri", "Step3"), new StringContent(JsonConvert.SerializeObject(tokens), Encoding.UTF8, "application/json"));
                    string responseString = await response.Content.ReadAsStringAsync();
                    if (responseString != "")
                    {
                        // Only the length is logged, so the access token stays out of the log.
                        Export.addLog("responseString3 length = " + responseString.Length.ToString());
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        // Only status 200 is accepted; any other 2xx status goes to the step 3
                        // error branch.
                        if (response.StatusCode.ToString() == "OK")
                        {
                            Export.addLog("Step3 Status: " + response.StatusCode.ToString());
                            // Non-JSON text, or a missing or non-numeric expires_in in the (int)
                            // cast, throws and ends in the catch below.
                            JObject responceJson = JObject.Parse(responseString);

                            string access_token = (string)responceJson["access_token"];
                            string token_type = (string)responceJson["token_type"];
                            int expires_in = (int)responceJson["expires_in"];
                            string scope = (string)responceJson["scope"];
                            string oauthUuid = (string)responceJson["oauthUuid"];
                            string fio = (string)responceJson["fio"];
                            Export.addLog("Step3 token_type: " + token_type);
                            Export.addLog("Steep3 expires_in: " + expires_in.ToString());
                            Export.addLog("Step3 scope: " + scope);
                            Export.addLog("Step3 oauthUuid: " + oauthUuid);
                            Export.addLog("Step3 fio: " + fio);

                            // ValidateToken decodes the JWT payload and rejects the token only
                            // when its exp lies in the past by the local clock, which is why the
                            // message points to time and time-zone settings; a payload without exp
                            // passes, and a null token throws into the catch.
                            if (TestToken.ValidateToken(access_token))
                            {
                                Export.token = access_token;
                                // The token type, for example "bearer", is kept separately for
                                // callers building the authorization header.
                                Export.tokenBase = token_type;
                                Export.addLog("ValidateToken = OK");
                            }
                            else
                            {
                                Export.updatePanel(true, false, false);
                                Export.addLog("Error ValidateToken = false");
                                TaskDialog.Show("Ошибка ValidateToken, шаг 3", "Проверьте настройки времени и часового пояса!");
                            }
                        }
                        else
                        {
                            Export.updatePanel(true, false, false);
                            Export.addLog("Error step 3 " + response.StatusCode.ToString());
                            TaskDialog.Show("Внимание", "Ошибка авторизации, шаг 3");
                        }
                    }
                    else
                    {
                        Export.updatePanel(true, false, false);
                        Export.addLog("Error step 3 " + response.StatusCode.ToString());
                        TaskDialog.Show("Внимание", "Ошибка авторизации, шаг 3");
                    }
                }
                catch (Exception e)
                {
                    // Errors here leave Export.token and tokenBase null, so LogIn does not switch
                    // the panel.
                    Export.addLog("Login step3 error: " + e.Message);
                    TaskDialog.Show("Ошибка", e.Message);
                }
            }
        }
    }
}
