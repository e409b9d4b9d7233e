/*
 * Drives the add-in's sign-in and project-choice flows through the Gui test driver, which opens a
 * document, presses buttons by name and answers the next dialog with handlers registered through
 * On, OnSignIn and OnMessage before the press that opens it. After each step the tests check the
 * shared static Export fields, the exportbimit.ini file in Gui.Bin and the five Panel flags.
 * Because Export is static, each test's later steps see the state the earlier ones left. Token
 * expiry is tested on its own by passing hand-built tokens straight to TestToken.ValidateToken.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Selmemex.Tests
{
    public class SignInTests
    {
        [Fact]
        public void SignInKeepsTheTokenAndRemembersTheUser()
        {
            Gui.Run("Tower.rvt", gui =>
            {
                gui.SignIn();
                Assert.Equal("bearer", Export.tokenBase);
                // After a good sign-in the first (Login) flag goes off and the second and fifth
                // come on.
                Assert.Equal(new[] { false, true, false, false, true }, gui.Panel);
                IniFile ini = new IniFile(Path.Combine(Gui.Bin, "exportbimit.ini"));
                Assert.Equal("ivanov", ini.Read("Username", "Step1"));
                // The ini file keeps the username, but the password text must not appear anywhere
                // in it.
                Assert.DoesNotContain("Selmemex-2026", File.ReadAllText(Path.Combine(Gui.Bin, "exportbimit.ini")));

                // The next sign-in offers the remembered user; without "remember" it is forgotten.
                string offered = null;
                // Records what the dialog pre-fills, then clears the remember box and confirms, so
                // the next check shows the forgetting.
                gui.On<Form2>(f =>
                {
                    offered = f.textBox1.Text + "/" + f.textBox2.Text + "/" + f.checkBox1.Checked;
                    f.checkBox1.Checked = false;
                    f.button1.PerformClick();
                });
                // Exit turns the Login flag back on, which lets Login be pressed a second time.
                gui.Press("Exit");
                gui.Press("Login");
                // Panel[1] comes on only once the second sign-in has finished, so the asserts
                // below wait for the handler to have run.
                gui.Until(() => gui.Panel[1]);
                Assert.Equal("ivanov/Selmemex-2026/True", offered);
                // With remember cleared, the stored username reads back as an empty string.
                Assert.Equal("", ini.Read("Username", "Step1"));
            });
        }

        [Fact]
        public void WrongPasswordCancelOrNoPortalLeavesOnlyLogin()
        {
            Gui.Run("Tower.rvt", gui =>
            {
                // Answers the credential dialog with a wrong password and remember off, and
                // handles the message box that follows.
                gui.OnSignIn("wrong", false).OnMessage("Внимание");
                gui.Press("Login");
                // Waiting on the message count keeps the asserts from running before the failure
                // is reported.
                gui.Until(() => gui.Messages.Count == 1);
                Assert.Equal("Ошибка авторизации, шаг 1", gui.Messages[0]);
                Assert.Null(Export.token);
                Assert.Equal(new[] { true, false, false, false, false }, gui.Panel);

                // button2 cancels the dialog, so no username or token may be stored.
                gui.On<Form2>(f => f.button2.PerformClick()).OnMessage("Ошибка авторизации");
                gui.Press("Login");
                gui.Until(() => gui.Messages.Count == 2);
                Assert.Equal("Операция отменена!", gui.Messages[1]);
                Assert.Null(Export.username);
                Assert.Null(Export.token);

                // A portal that cannot be reached ends the sign-in at step 1.
                new IniFile(Path.Combine(Gui.Bin, "exportbimit.ini")).Write("Uri", "https://localhost:1/authserver/login", "Step1");
                gui.OnSignIn("Selmemex-2026", false).OnMessage("Ошибка");
                gui.Press("Login");
                gui.Until(() => gui.Messages.Count == 3);
                // After the third message, one more second passes so that any later step would
                // have had time to log Content2 before the check below.
                DateTime settled = DateTime.Now.AddSeconds(1);
                gui.Until(() => DateTime.Now > settled);
                Assert.DoesNotContain("Content2", gui.Log);
                Assert.Equal(new[] { true, false, false, false, false }, gui.Panel);
            });
        }

        private static string Jwt(string payload)
        {
            // Fixed header and signature around a base64url payload (padding stripped, + to -, /
            // to _), so the payload decodes the way a real token's would.
            return "eyJhbGciOiJIUzI1NiJ9." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".c2ln";
        }

        [Fact]
        public void TokenExpiryIsChecked()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Expired sixty seconds ago gives false, and an hour ahead gives true.
            Assert.False(TestToken.ValidateToken(Jwt("{\"sub\":\"ivanov\",\"exp\":" + (now - 60) + "}")));
            Assert.True(TestToken.ValidateToken(Jwt("{\"sub\":\"ivanov\",\"exp\":" + (now + 3600) + "}")));
            // A payload with no exp claim counts as valid.
            Assert.True(TestToken.ValidateToken(Jwt("{\"sub\":\"ivanov\"}")));
        }

        [Fact]
        public void ProjectChoiceKeepsTheProjectAndItsToken()
        {
            Gui.Run("Tower.rvt", gui =>
            {
                gui.SignIn();
                string[] offered = null;
                // Records the offered project names, then picks the first and confirms.
                gui.On<Form1>(f =>
                {
                    offered = f.listBox1.Items.Cast<string>().ToArray();
                    f.listBox1.SelectedIndex = 0;
                    f.button1.PerformClick();
                });
                gui.Press("Project");
                gui.Until(() => gui.Panel[3]);
                Assert.Equal(new[] { "Башня" }, offered);
                Assert.Equal("Башня", Export.projectName);
                Assert.Equal("2b0d6a52-4c1e-4f3a-9a57-0c8e51f3b001", Export.projectUuid);
                Assert.Equal(32, Export.projectToken.Length);
                Assert.Equal(new[] { false, true, true, true, true }, gui.Panel);

                string token = Export.projectToken;
                // The second pass cancels with button2, so the earlier project and its token must
                // stay unchanged.
                gui.On<Form1>(f => f.button2.PerformClick());
                gui.Press("Project");
                gui.Until(() => true);
                Assert.Equal("Башня", Export.projectName);
                Assert.Equal(token, Export.projectToken);
            });
        }
    }
}
