using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selmemex
{
    // Project choice: the user's projects by name.
    public class Form1 : Form
    {
        public ListBox listBox1 = new ListBox { Left = 12, Top = 12, Width = 316, Height = 200 };
        public Button button1 = new Button { Left = 152, Top = 220, Text = "OK", DialogResult = DialogResult.OK };
        public Button button2 = new Button { Left = 252, Top = 220, Text = "Отмена", DialogResult = DialogResult.Cancel };

        public Form1()
        {
            Text = "Выбор проекта";
            ClientSize = new System.Drawing.Size(340, 256);
            StartPosition = FormStartPosition.CenterScreen;
            listBox1.Items.AddRange(Export.listProjects.Select(p => (string)p["name"]).ToArray());
            Controls.AddRange(new Control[] { listBox1, button1, button2 });
            AcceptButton = button1;
            CancelButton = button2;
            FormClosed += (s, e) =>
            {
                if (DialogResult == DialogResult.OK && listBox1.SelectedIndex >= 0)
                {
                    JToken project = Export.listProjects[listBox1.SelectedIndex];
                    Export.projectUuid = (string)project["uuid"];
                    Export.projectName = (string)project["name"];
                }
            };
        }
    }
}
