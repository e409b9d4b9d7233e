using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Selmemex
{
    // Model choice: the project's root models by title.
    public class MainForm : Form
    {
        private readonly List<JToken> models;
        public ListBox listBox1 = new ListBox { Left = 12, Top = 12, Width = 316, Height = 200 };
        public Button button1 = new Button { Left = 152, Top = 220, Text = "OK", DialogResult = DialogResult.OK };
        public Button button2 = new Button { Left = 252, Top = 220, Text = "Отмена", DialogResult = DialogResult.Cancel };

        public MainForm(JArray listModels)
        {
            Text = "Выбор модели";
            ClientSize = new System.Drawing.Size(340, 256);
            StartPosition = FormStartPosition.CenterScreen;
            models = listModels.Where(m => string.IsNullOrEmpty((string)m["parentUuid"])).ToList();
            listBox1.Items.AddRange(models.Select(m => (string)m["title"]).ToArray());
            Controls.AddRange(new Control[] { listBox1, button1, button2 });
            AcceptButton = button1;
            CancelButton = button2;
            FormClosed += (s, e) =>
            {
                if (DialogResult == DialogResult.OK && listBox1.SelectedIndex >= 0)
                {
                    Export.modelUuid = (string)models[listBox1.SelectedIndex]["uuid"];
                    Export.modelName = (string)models[listBox1.SelectedIndex]["title"];
                }
            };
        }
    }
}
