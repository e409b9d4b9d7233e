using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace Selmemex.Tests
{
    public class BatchTests
    {
        /// <summary>
        /// Project folder under the upload root; every upload path in these tests starts here.
        /// </summary>
        private const string Project = "2b0d6a52-4c1e-4f3a-9a57-0c8e51f3b001";
        private static readonly string Output = Path.Combine(Gui.Bin, "batch");

        private static string Model(string name) => Path.Combine(Gui.Bin, "models", name);

        private static string[] Uploaded(string kind)
        {
            string folder = Gui.Upload(Project, kind);
            // Sorted names make the comparisons independent of directory order; a folder that was
            // never created counts as no uploads.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray() : new string[0];
        }

        private static void Batch(Gui gui, bool links, string views, params string[] models)
        {
            foreach (string kind in new[] { "revision", "drawing" })
            {
                if (Directory.Exists(Gui.Upload(Project, kind))) Directory.Delete(Gui.Upload(Project, kind), true);
            }
            gui.SignIn();
            gui.ChooseProject();
            gui.On<Form3>(f =>
            {
                f.listBoxFiles.Items.AddRange(models.Select(Model).ToArray());
                f.textBoxFolder.Text = Output;
                f.checkBoxLinks.Checked = links;
                f.checkBox3D.Checked = views != null;
                f.textBox3D.Text = views;
                f.checkBoxPdf.Checked = true;
                f.comboBoxFileType.SelectedItem = "IFC";
                f.buttonOK.PerformClick();
            });
            // Pressing Pack returns only after the settings dialog is answered, while the export
            // itself is awaited through the progress window.
            Assert.Equal(Result.Succeeded, gui.Press("Pack"));
            gui.Until(() => Gui.Finished);
            Assert.Empty(Directory.GetFiles(Output, "*", SearchOption.AllDirectories));
            Assert.Empty(Gui.OpenFiles(Output));
        }

        [Fact]
        public void LinksOnAddTheLinkedModelThenExportAsksForItsSettingsAndTakesTheOpenModel()
        {
            Gui.Run("Tower.rvt", gui =>
            {
                Batch(gui, true, null, "Tower.rvt");
                // With links on, the model linked into Tower is exported too, but only Tower, the
                // listed model, gets a PDF.
                Assert.Equal(new[] { "Annex.ifc", "Tower.ifc" }, Uploaded("revision"));
                Assert.Equal(new[] { "Tower.pdf" }, Uploaded("drawing"));
                Assert.Contains("Sheets: A101 Plan, A201 Sections", File.ReadAllText(Gui.Upload(Project, "drawing", "Tower.pdf")));

                // After a batch, Export asks for its settings again; cancelling them exports nothing.
                string log = gui.Log;
                // Steps are queued in the order the dialogs appear: the model list, then the
                // settings, then the message box the add-in shows after the cancel.
                gui.On<MainForm>(f => f.button2.PerformClick()).On<Form3>(f => f.buttonCancel.PerformClick()).OnMessage("Exports error: Не выбрана IFCVersion");
                gui.Press("Export");
                gui.Until(() => gui.Messages.Count == 1);
                Assert.Equal("Операция отменена!", gui.Messages[0]);
                // Cancelling leaves no model chosen, so nothing is exported, as the log check
                // below also confirms.
                Assert.Null(Export.modelUuid);
                Assert.DoesNotContain("Exports create", gui.Log.Substring(log.Length));

                // The batch ended on Annex, opened detached; Export takes the model open in the UI.
                string model = Gui.Upload(Project, "8c9f0e61-1d2b-4c3a-b4e5-6f7a8b9c0001");
                if (Directory.Exists(model)) Directory.Delete(model, true);
                gui.On<MainForm>(f =>
                {
                    f.listBox1.SelectedItem = "Архитектура";
                    f.button1.PerformClick();
                }).On<Form3>(f => f.buttonOK.PerformClick());
                gui.Press("Export");
                // The file takes the project and model names, and its Model line proves the export
                // used Tower, not Annex.
                gui.Until(() => File.Exists(Path.Combine(model, "revision", "Башня_Архитектура.ifc")));
                Assert.Contains("Model: Tower", File.ReadAllText(Path.Combine(model, "revision", "Башня_Архитектура.ifc")));
            });
        }

        [Fact]
        public void LinksOffDropTheLinkedModelAndUnreadableFilesAreLeftOut()
        {
            Gui.Run("Tower.rvt", gui =>
            {
                Batch(gui, false, null, "Tower.rvt", "Annex.rvt", "Missing.rvt");
                // Annex is listed here, yet with links off it appears only as a PDF; Missing.rvt
                // does not exist, so it is logged and skipped rather than failing the batch.
                Assert.Equal(new[] { "Tower.ifc" }, Uploaded("revision"));
                Assert.Equal(new[] { "Annex.pdf", "Tower.pdf" }, Uploaded("drawing"));
                Assert.Contains("Ошибка открытия файла: " + Model("Missing.rvt") + " исключен из списка", gui.Log);
            });
        }

        [Fact]
        public void EachViewComesFromItsModelAModelWithoutThemIsWholeAndASharedLinkIsExportedOnce()
        {
            // A model with a sheet but none of the requested 3D views.
            File.WriteAllText(Model("Plain.rvt"), "Sheet: C101 Plan\n");
            Gui.Run("Tower.rvt", gui =>
            {
                Batch(gui, true, "Coord;Facade", "Tower.rvt", "Wing.rvt", "Plain.rvt");
                // A view file is named model_view; Plain has neither view and is exported whole
                // under its own name.
                Assert.Equal(new[] { "Annex_Coord.ifc", "Plain.ifc", "Tower_Coord.ifc", "Tower_Facade.ifc", "Wing_Coord.ifc" }, Uploaded("revision"));
                Assert.DoesNotContain("\nView: ", File.ReadAllText(Gui.Upload(Project, "revision", "Plain.ifc")));
                Assert.Contains("Model: Annex\nView: Coord\n", File.ReadAllText(Gui.Upload(Project, "revision", "Annex_Coord.ifc")));
                Assert.Contains("Model: Tower\nView: Facade\n", File.ReadAllText(Gui.Upload(Project, "revision", "Tower_Facade.ifc")));
                // Annex, linked from more than one listed model, is read as an input file exactly
                // once.
                Assert.Single(gui.Log.Split('\n'), l => l.EndsWith("Input file: " + Model("Annex.rvt")));
            });
        }

        [Fact]
        public void CancelledSettingsExportNothing()
        {
            Gui.Run("Tower.rvt", gui =>
            {
                gui.SignIn();
                gui.ChooseProject();
                // The batch settings are cancelled at once, which should give one message box
                // titled as here.
                gui.On<Form3>(f => f.buttonCancel.PerformClick()).OnMessage("Внимание");
                Assert.Equal(Result.Cancelled, gui.Press("Pack"));
                Assert.Equal(new[] { "Операция отменена!" }, gui.Messages);
                // No batch work starts after the cancel.
                Assert.DoesNotContain("Batch transfer", gui.Log);
            });
        }
    }
}
