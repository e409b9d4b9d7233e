using System.Windows.Forms;

namespace Selmemex
{
    // Progress window: elapsed time, status, the lines of the operation and the counts of outcomes.
    public class Form4 : Form
    {
        private static readonly string[] outcomes = { "IFC создано", "IFC не создано", "IFC отправлено", "PDF создано", "PDF отправлено" };
        private readonly int[] counts = new int[outcomes.Length];
        public Label labelTime = new Label { Left = 12, Top = 12, Width = 100 };
        public Label labelStatus = new Label { Left = 120, Top = 12, Width = 500 };
        public ListBox listBox1 = new ListBox { Left = 12, Top = 40, Width = 608, Height = 200, HorizontalScrollbar = true };
        public Label labelStat = new Label { Left = 12, Top = 248, Width = 608, Height = 20 };
        public Button button1 = new Button { Left = 520, Top = 276, Width = 100, Text = "Отмена" };

        public Form4()
        {
            ClientSize = new System.Drawing.Size(632, 312);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[] { labelTime, labelStatus, listBox1, labelStat, button1 });
            button1.Click += (s, e) =>
            {
                if (button1.Text == "Закрыть")
                {
                    Close();
                }
                else
                {
                    Export.canselExport = true;
                }
            };
            updStat(0);
        }

        public void upd(string time, string status, string line)
        {
            labelTime.Text = time;
            labelStatus.Text = status;
            listBox1.Items.Add(line);
            listBox1.TopIndex = listBox1.Items.Count - 1;
            Refresh();
        }

        // Counts one outcome: 1 IFC made, 2 IFC failed, 3 IFC sent, 4 PDF made, 5 PDF sent.
        public void updStat(int n)
        {
            if (n > 0) counts[n - 1]++;
            string text = "";
            for (int i = 0; i < outcomes.Length; i++)
            {
                text += outcomes[i] + ": " + counts[i] + "   ";
            }
            labelStat.Text = text;
        }
    }
}
