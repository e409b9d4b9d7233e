using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Selmemex
{
    // Export settings; with batch, also the model files, the output folder and the links.
    public class Form3 : Form
    {
        private static readonly string[][] flags =
        {
            new[] { "ifWallAndColumnSplitting", "Разделять стены и колонны по уровням" },
            new[] { "ifIncludeSteelElements", "Включить элементы металлоконструкций" },
            new[] { "ifcExport2DElements", "Экспортировать 2D-элементы плана" },
            new[] { "ifExportVisibleElementsInView", "Экспортировать только видимые элементы вида" },
            new[] { "ifExportRoomsInView", "Экспортировать помещения вида" },
            new[] { "ifcExportInternalRevitPropertySets", "Экспортировать наборы свойств Revit" },
            new[] { "ifcExportIFCCommonPropertySets", "Экспортировать общие наборы свойств IFC" },
            new[] { "ifExportBaseQuantities", "Экспортировать базовые количества" },
            new[] { "ifcExportMaterialPsets", "Экспортировать наборы свойств материалов" },
            new[] { "ifcExportSchedulesAsPsets", "Экспортировать спецификации как наборы свойств" },
            new[] { "ifcExportSpecificSchedules", "Только спецификации с IFC, Pset или Common в имени" },
            new[] { "ifcExportPartsAsBuildingElements", "Экспортировать части как элементы здания" },
            new[] { "ifcExportSolidModelRep", "Разрешить смешанное представление Solid Model" },
            new[] { "ifcUseActiveViewGeometry", "Использовать геометрию активного вида" },
            new[] { "ifcUseFamilyAndTypeNameForReference", "Имя семейства и типа для ссылки" },
            new[] { "ifcUse2DRoomBoundaryForVolume", "2D-границы помещений для объема" },
            new[] { "ifcIncludeSiteElevation", "Учитывать отметку площадки" },
            new[] { "ifcStoreIFCGUID", "Сохранять IFC GUID" },
            new[] { "ifcExportBoundingBox", "Экспортировать габаритный контейнер" },
            new[] { "ifcUseOnlyTriangulation", "Только триангуляция" },
            new[] { "ifcUseTypeNameOnlyForIfcType", "Только имя типа для IfcType" },
            new[] { "ifcUseVisibleRevitNameAsEntityName", "Видимое имя Revit как имя объекта" },
        };

        private readonly bool batch;
        public ComboBox comboBoxVersion = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox comboBoxFileType = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox comboBoxSpace = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        public Dictionary<string, CheckBox> checkBoxes = new Dictionary<string, CheckBox>();
        public NumericUpDown numericDetail = new NumericUpDown { Maximum = 4 };
        public NumericUpDown numericCoordinate = new NumericUpDown { Maximum = 4 };
        public TextBox textBoxSite = new TextBox { Width = 300 };
        public CheckBox checkBox3D = new CheckBox { Width = 300, Text = "Экспорт по 3D видам" };
        public TextBox textBox3D = new TextBox { Width = 300 };
        public CheckBox checkBoxPdf = new CheckBox { Width = 300, Text = "Экспорт листов в PDF" };
        public ListBox listBoxFiles = new ListBox { Width = 300, Height = 80 };
        public Button buttonFiles = new Button { Width = 300, Text = "Добавить файлы..." };
        public TextBox textBoxFolder = new TextBox { Width = 300 };
        public Button buttonFolder = new Button { Width = 300, Text = "Папка экспорта..." };
        public CheckBox checkBoxLinks = new CheckBox { Width = 300, Text = "Экспортировать связанные файлы" };
        public Button buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK };
        public Button buttonCancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };

        public Form3(bool batch)
        {
            this.batch = batch;
            Text = batch ? "Пакетный экспорт: настройки" : "Экспорт: настройки";
            ClientSize = new System.Drawing.Size(960, 600);
            StartPosition = FormStartPosition.CenterScreen;
            FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
            comboBoxVersion.Items.AddRange(new object[] { "IFC 2x3 file format", "IFC GSA COBIE 2010 file format", "IFC 2x3 Coordination View 2.0 file format",
                "IFC2x3 Extended FM Handover View", "IFC2x3 Basic FM Handover Vie", "IFC 4 file format", "IFC4 Reference View", "IFC4 Design Transfer View" });
            comboBoxFileType.Items.AddRange(new object[] { "IFC", "Zipped IFC" });
            comboBoxSpace.Items.AddRange(new object[] { "Нет", "Первый уровень", "Второй уровень" });
            comboBoxVersion.SelectedItem = Export.ifcVersion ?? "IFC 2x3 Coordination View 2.0 file format";
            comboBoxFileType.SelectedItem = Export.ifcFileType ?? "IFC";
            comboBoxSpace.SelectedItem = Export.ifcSpaceBoundaryLevel ?? "Нет";
            numericDetail.Value = Export.ifcDetailLevel;
            numericCoordinate.Value = Export.ifcCoordinateBase;
            textBoxSite.Text = Export.ifcProjectSite;
            checkBox3D.Checked = Export.check3D;
            textBox3D.Text = Export.string3D;
            checkBoxPdf.Checked = Export.pdf_files;
            checkBoxLinks.Checked = Export.link_files;
            listBoxFiles.Items.AddRange(Export.files.ToArray());
            textBoxFolder.Text = Export.path_batch_files;

            Add(flow, "Версия IFC", comboBoxVersion);
            Add(flow, "Тип файла", comboBoxFileType);
            Add(flow, "Границы помещений", comboBoxSpace);
            Add(flow, "Уровень детализации", numericDetail);
            Add(flow, "Базовая точка координат", numericCoordinate);
            Add(flow, "Площадка проекта", textBoxSite);
            foreach (string[] flag in flags)
            {
                checkBoxes[flag[0]] = new CheckBox { Width = 300, Text = flag[1], Checked = (bool)typeof(Export).GetField(flag[0]).GetValue(null) };
                flow.Controls.Add(checkBoxes[flag[0]]);
            }
            flow.Controls.Add(checkBox3D);
            Add(flow, "Имена 3D видов через ;", textBox3D);
            flow.Controls.Add(checkBoxPdf);
            if (batch)
            {
                Add(flow, "Файлы моделей", listBoxFiles);
                flow.Controls.Add(buttonFiles);
                Add(flow, "Папка экспорта", textBoxFolder);
                flow.Controls.Add(buttonFolder);
                flow.Controls.Add(checkBoxLinks);
            }
            flow.Controls.Add(buttonOK);
            flow.Controls.Add(buttonCancel);
            Controls.Add(flow);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;

            buttonFiles.Click += (s, e) =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Revit (*.rvt)|*.rvt", Multiselect = true })
                {
                    if (dialog.ShowDialog() == DialogResult.OK) listBoxFiles.Items.AddRange(dialog.FileNames);
                }
            };
            buttonFolder.Click += (s, e) =>
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() == DialogResult.OK) textBoxFolder.Text = dialog.SelectedPath;
                }
            };
            FormClosed += Form3_FormClosed;
        }

        private static void Add(FlowLayoutPanel flow, string label, Control control)
        {
            flow.Controls.Add(new Label { Width = 300, Text = label });
            flow.Controls.Add(control);
        }

        private void Form3_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (DialogResult != DialogResult.OK)
            {
                if (batch) Export.canselExport = true;
                else Export.ifcVersion = null;
                return;
            }
            Export.ifcVersion = (string)comboBoxVersion.SelectedItem;
            Export.ifcFileType = (string)comboBoxFileType.SelectedItem;
            Export.ifcSpaceBoundaryLevel = (string)comboBoxSpace.SelectedItem;
            foreach (KeyValuePair<string, CheckBox> flag in checkBoxes)
            {
                typeof(Export).GetField(flag.Key).SetValue(null, flag.Value.Checked);
            }
            Export.ifcDetailLevel = (int)numericDetail.Value;
            Export.ifcCoordinateBase = (int)numericCoordinate.Value;
            Export.ifcProjectSite = textBoxSite.Text;
            Export.check3D = checkBox3D.Checked;
            Export.string3D = textBox3D.Text == "" ? null : textBox3D.Text;
            Export.pdf_files = checkBoxPdf.Checked;
            if (batch)
            {
                Export.files = listBoxFiles.Items.Cast<string>().ToList();
                Export.files_pdf = Export.files.ToList();
                Export.path_batch_files = textBoxFolder.Text == "" ? null : textBoxFolder.Text;
                Export.link_files = checkBoxLinks.Checked;
            }
        }
    }
}
