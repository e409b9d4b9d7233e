using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Selmemex
{
    // Sign-in dialog.
    public class Form2 : Form
    {
        public TextBox textBox1 = new TextBox { Left = 120, Top = 12, Width = 200 };
        public TextBox textBox2 = new TextBox { Left = 120, Top = 42, Width = 200, UseSystemPasswordChar = true };
        public CheckBox checkBox1 = new CheckBox { Left = 120, Top = 72, Width = 200, Text = "Запомнить" };
        public Button button1 = new Button { Left = 120, Top = 104, Text = "OK", DialogResult = DialogResult.OK };
        public Button button2 = new Button { Left = 220, Top = 104, Text = "Отмена", DialogResult = DialogResult.Cancel };

        public Form2()
        {
            Text = "Вход в Selmemex";
            ClientSize = new System.Drawing.Size(340, 140);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Left = 12, Top = 15, Width = 100, Text = "Пользователь" });
            Controls.Add(new Label { Left = 12, Top = 45, Width = 100, Text = "Пароль" });
            Controls.AddRange(new Control[] { textBox1, textBox2, checkBox1, button1, button2 });
            AcceptButton = button1;
            CancelButton = button2;
            FormClosed += Form2_FormClosed;
        }

        private void Form2_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (DialogResult != DialogResult.OK)
            {
                Export.username = null;
                Export.password = null;
                return;
            }
            Export.username = textBox1.Text;
            Export.password = textBox2.Text;
            IniFile ini = new IniFile(Export.GetDLLFolder() + "/exportbimit.ini");
            ini.Write("Username", checkBox1.Checked ? textBox1.Text : "", "Step1");
            ini.Write("Password", checkBox1.Checked ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(textBox2.Text), null, DataProtectionScope.CurrentUser)) : "", "Step1");
        }
    }
}
