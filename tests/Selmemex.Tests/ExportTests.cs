using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Selmemex.Tests
{
    public class ExportTests
    {
        private const string Project = "2b0d6a52-4c1e-4f3a-9a57-0c8e51f3b001";
        private const string Architecture = "8c9f0e61-1d2b-4c3a-b4e5-6f7a8b9c0001";
        /// <summary>
        /// Local export folder; its IFC and PDF copies must be gone after upload.
        /// </summary>
        private static readonly string Local = Path.Combine(Gui.Bin, "IFC");

        private static void Export(Gui gui, string model, string views, bool pdf)
        {
            gui.SignIn();
            gui.ChooseProject();
            string[] offered = null;
            bool settingsShown = true;
            gui.On<MainForm>(f =>
            {
                offered = f.listBox1.Items.Cast<string>().ToArray();
                // True here would mean the settings dialog opened before a model was chosen.
                settingsShown = Application.OpenForms.OfType<Form3>().Any();
                f.listBox1.SelectedItem = model;
                f.button1.PerformClick();
            }).On<Form3>(f =>
            {
                f.comboBoxVersion.SelectedItem = "IFC 4 file format";
                f.comboBoxFileType.SelectedItem = "IFC";
                f.checkBoxes["ifExportBaseQuantities"].Checked = true;
                f.checkBox3D.Checked = views != null;
                f.textBox3D.Text = views;
                f.checkBoxPdf.Checked = pdf;
                f.buttonOK.PerformClick();
            });
            gui.Press("Export");
            gui.Until(() => Gui.Finished);
            Assert.Equal(new[] { "Архитектура", "Конструкции" }, offered);
            // The model is chosen before the settings, and every uploaded file is closed.
            Assert.False(settingsShown);
            Assert.Empty(Gui.OpenFiles(Local));
        }

        [Fact]
        public void WholeModelAndSheetsAreUploadedAndRemoved()
        {
            Gui.Run("Tower.rvt", gui =>
            {
                Export(gui, "Архитектура", null, true);
                // The upload is named project_model and lands in the model's revision folder.
                string ifc = File.ReadAllText(Gui.Upload(Project, Architecture, "revision", "Башня_Архитектура.ifc"));
                Assert.Contains("Model: Tower", ifc);
                Assert.Contains("FileVersion: IFC4", ifc);
                Assert.Contains("ExportBaseQuantities: True", ifc);
                // The "IFC" file type choice reaches the export as this added option.
                Assert.Contains("IFCFileType: 0", ifc);
                string pdf = File.ReadAllText(Gui.Upload(Project, Architecture, "drawing", "Башня_Архитектура.pdf"));
                Assert.Contains("Sheets: A101 Plan, A201 Sections", pdf);
                Assert.False(File.Exists(Path.Combine(Local, "IFC", "Башня_Архитектура.ifc")));
                Assert.False(File.Exists(Path.Combine(Local, "PDF", "Башня_Архитектура.pdf")));
                Assert.Equal("Экспорт проект: Башня модель: Архитектура на Selmemex", gui.Host.Find("Export").ToolTip);
            });
        }

        [Fact]
        public void EachViewGoesToItsBranch()
        {
            Gui.Run("Tower.rvt", gui =>
            {
                Export(gui, "Архитектура", "Coord;Facade", false);
                // Coord goes to the existing branch whose folder ends in 0002.
                Assert.Contains("View: Coord", File.ReadAllText(Gui.Upload(Project, "8c9f0e61-1d2b-4c3a-b4e5-6f7a8b9c0002", "revision", "Coord.ifc")));
                string facade = Directory.GetFiles(Gui.Upload(Project), "Facade.ifc", SearchOption.AllDirectories).Single();
                // The IFC sits in branch/revision, so the folder two levels up names the branch
                // created for Facade.
                string branch = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(facade)));
                Assert.Contains("View: Facade", File.ReadAllText(facade));
                // Modlist runs off the UI thread and is awaited, refreshing listModels from the
                // portal.
                Task.Run(() => ChoosModel.Modlist()).Wait();
                // The new branch must be titled Facade, be a child of Architecture and carry the
                // folder's uuid.
                Assert.Equal(branch, (string)Selmemex.Export.listModels.Single(m => (string)m["title"] == "Facade" && (string)m["parentUuid"] == Architecture)["uuid"]);
                Assert.False(File.Exists(Path.Combine(Local, "IFC", "Coord.ifc")));
                Assert.False(File.Exists(Path.Combine(Local, "IFC", "Facade.ifc")));
            });
        }

        [Fact]
        public void NoSheetsOrRevit2021NoPdf()
        {
            // A model with one 3D view and no sheets.
            File.WriteAllText(Path.Combine(Gui.Bin, "models", "Bare.rvt"), "View3D: Coord\n");
            Gui.Run("Bare.rvt", gui =>
            {
                Export(gui, "Конструкции", null, true);
                string model = Gui.Upload(Project, "8c9f0e61-1d2b-4c3a-b4e5-6f7a8b9c0003");
                Assert.True(File.Exists(Path.Combine(model, "revision", "Башня_Конструкции.ifc")));
                Assert.False(Directory.Exists(Path.Combine(model, "drawing")));
                // Zero sheets found out of zero, so no drawing folder is made even though PDF was
                // asked for.
                Assert.Contains("No pdf cteate: 0 / 0", gui.Log);
            });
            Gui.Run("Tower.rvt", gui =>
            {
                // With version 2021 the IFC is still posted but no PDF is made or logged.
                gui.Host.Application.Application.VersionNumber = "2021";
                Export(gui, "Архитектура", null, true);
                Assert.Contains("Post file: Башня_Архитектура.ifc", gui.Log);
                Assert.DoesNotContain(".pdf", gui.Log);
            });
        }
    }
}
