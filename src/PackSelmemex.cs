/*
 * Runs a Revit command that reads export settings from a modal dialog, builds IFC export options,
 * and then exports a batch of models. Every step shares its state through the static Export class:
 * file lists, the output folder, options, flags, the cancel flag and the log. Execute resets that
 * state, shows the dialog, maps the chosen labels onto IFCExportOptions and then calls Batch.
 * Batch first opens each chosen model to read its Revit links and adjust the file list. It then
 * opens each model detached and exports it to IFC, either as a whole or once per matching 3D view.
 * Each file is uploaded with a token header and then deleted locally, and for newer Revit versions
 * the sheets are also exported to one combined PDF per model and uploaded the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;

namespace Selmemex
{
    /// <summary>
    /// Manual mode lets the command open its own transactions, which it does for the view changes
    /// and around every export call.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class PackSelmemex : IExternalCommand
    {
        /// <summary>
        /// Rebuilds Export.views from the given 3D views, keeping each view whose name equals,
        /// ignoring case, any entry of the semicolon-separated Export.string3D. For example,
        /// string3D "Coord;Export" with views "export" and "Plan" keeps only "export". A view that
        /// matches two entries is added twice. Export.string3D must not be null, since Split would
        /// throw; Batch calls this only after checking that.
        /// </summary>
        public static void view3D(List<View3D> v3D)
        {
            // Clearing first means the list holds only matches from the views of the current call,
            // never views left over from an earlier model.
            Export.views.Clear();
            List<string> lst3D = Export.string3D.Split(';').ToList();
            foreach (View3D vw3 in v3D)
            {
                Export.addLog("View3D search: " + vw3.Name);
                foreach (string s in lst3D)
                {
                    // ToLower uses the current culture, so the match is a case-insensitive
                    // comparison under that culture's rules.
                    if (s.ToLower() == vw3.Name.ToLower())
                    {
                        Export.views.Add(vw3);
                        Export.addLog("View3D add: " + vw3.Name);
                    }
                }
            }
        }

        //главный метод, запуск плагина
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {

            // With either name empty, nothing below runs and the command still returns Succeeded.
            if (Export.projectName != "" && Export.modelName != "")
            {
                // These fields are reset before the dialog opens, so values from an earlier run
                // cannot carry into this one unless the dialog sets them again.
                Export.files = new List<string>();
                Export.files_pdf = new List<string>();
                Export.path_batch_files = null;
                Export.ifcFileType = null;
                Export.canselExport = false;
                Export.link_files = false; //Export ln files add or del from export rvt-ifc
                Export.pdf_files = false;  //export pdf (4 - 6 rev)
                Export.check3D = false;    //add 3D form property
                Export.string3D = null;
                Export.views.Clear();


                // ShowDialog is modal, so everything below runs only after the dialog closes and
                // reads whatever Export values stand at that point.
                Form3 settings = new Form3(true);
                settings.ShowDialog();

                // A new options object is made on each run, so options added with AddOption in an
                // earlier run are not kept.
                Export.options = new IFCExportOptions();
                //Задаём настройки экспорта в зависимости от ковариантов
                switch (Export.ifcVersion)
                {
                    // Maps the version label to an IFCVersion by exact text; any label not listed,
                    // including null, falls to the default, IFC2x3CV2.
                    case "IFC 2x3 file format":
                        Export.options.FileVersion = IFCVersion.IFC2x3;
                        break;
                    case @"IFC GSA COBIE 2010 file format":
                        Export.options.FileVersion = IFCVersion.IFCCOBIE;
                        break;
                    case @"IFC 2x3 Coordination View 2.0 file format":
                        Export.options.FileVersion = IFCVersion.IFC2x3CV2;
                        break;
                    case @"IFC2x3 Extended FM Handover View":
                        Export.options.FileVersion = IFCVersion.IFC2x3FM;
                        break;
                    case @"IFC2x3 Basic FM Handover Vie":
                        Export.options.FileVersion = IFCVersion.IFC2x3BFM;
                        break;
                    case "IFC 4 file format":
                        Export.options.FileVersion = IFCVersion.IFC4;
                        break;
                    case "IFC4 Reference View":
                        Export.options.FileVersion = IFCVersion.IFC4RV;
                        break;
                    case "IFC4 Design Transfer View":
                        Export.options.FileVersion = IFCVersion.IFC4DTV;
                        break;
                    default:
                        Export.options.FileVersion = IFCVersion.IFC2x3CV2;
                        break;
                }

                // Without a file type, none of the options below are added and Export.fileType
                // keeps whatever value it already held, yet the run still goes on to the cancel
                // check and Batch.
                if (Export.ifcFileType == null)
                {
                    Export.addLog("Exports error: Не выбран IFCFileType");
                }
                else
                {
                    // "IFC" gives option "0" and the extension ".ifc"; every other value, "Zipped
                    // IFC" included, gives "2" and ".ifczip". Batch adds Export.fileType to each
                    // output name and reopens that same path to upload and delete it, so the
                    // extension must match what the exporter writes.
                    switch (Export.ifcFileType)
                    {
                        case "IFC":
                            Export.options.AddOption("IFCFileType", "0");
                            Export.fileType = ".ifc";
                            break;
                        case "Zipped IFC":
                            Export.options.AddOption("IFCFileType", "2");
                            Export.fileType = ".ifczip";
                            break;
                        default:
                            Export.options.AddOption("IFCFileType", "2");
                            Export.fileType = ".ifczip";
                            break;
                    }

                    // Maps the label to a space boundary level of 0, 1 or 2; any other value,
                    // including null, gives 0.
                    switch (Export.ifcSpaceBoundaryLevel)
                    {
                        case "Нет":
                            Export.options.SpaceBoundaryLevel = 0;
                            break;
                        case "Первый уровень":
                            Export.options.SpaceBoundaryLevel = 1;
                            break;
                        case "Второй уровень":
                            Export.options.SpaceBoundaryLevel = 2;
                            break;
                        default:
                            Export.options.SpaceBoundaryLevel = 0;
                            break;
                    }

                    Export.options.WallAndColumnSplitting = Export.ifWallAndColumnSplitting;
                    // Booleans are passed as bool.ToString(), so each option value is "True" or
                    // "False".
                    Export.options.AddOption("IncludeSteelElements", Export.ifIncludeSteelElements.ToString());
                    Export.options.AddOption("Export2DElements", Export.ifcExport2DElements.ToString());
                    Export.options.AddOption("VisibleElementsOfCurrentView", Export.ifExportVisibleElementsInView.ToString());
                    // ExportRoomsInView is added only when the visible-elements option is on;
                    // otherwise the option is not set at all.
                    if (Export.ifExportVisibleElementsInView) Export.options.AddOption("ExportRoomsInView", Export.ifExportRoomsInView.ToString());
                    Export.options.AddOption("ExportInternalRevitPropertySets", Export.ifcExportInternalRevitPropertySets.ToString());
                    Export.options.AddOption("ExportIFCCommonPropertySets", Export.ifcExportIFCCommonPropertySets.ToString());
                    Export.options.ExportBaseQuantities = Export.ifExportBaseQuantities;
                    Export.options.AddOption("ExportMaterialPsets", Export.ifcExportMaterialPsets.ToString());
                    Export.options.AddOption("ExportSchedulesAsPsets", Export.ifcExportSchedulesAsPsets.ToString());
                    Export.options.AddOption("ExportSpecificSchedules", Export.ifcExportSpecificSchedules.ToString());
                    Export.options.AddOption("ExportPartsAsBuildingElements", Export.ifcExportPartsAsBuildingElements.ToString());
                    Export.options.AddOption("ExportSolidModelRep", Export.ifcExportSolidModelRep.ToString());
                    Export.options.AddOption("UseFamilyAndTypeNameForReference", Export.ifcUseFamilyAndTypeNameForReference.ToString());
                    Export.options.AddOption("Use2DRoomBoundaryForVolume", Export.ifcUse2DRoomBoundaryForVolume.ToString());
                    Export.options.AddOption("StoreIFCGUID", Export.ifcStoreIFCGUID.ToString());
                    Export.options.AddOption("ExportBoundingBox", Export.ifcExportBoundingBox.ToString());
                    Export.options.AddOption("UseOnlyTriangulation", Export.ifcUseOnlyTriangulation.ToString());
                    Export.options.AddOption("UseTypeNameOnlyForIfcType", Export.ifcUseTypeNameOnlyForIfcType.ToString());
                    Export.options.AddOption("UseVisibleRevitNameAsEntityName", Export.ifcUseVisibleRevitNameAsEntityName.ToString());
                    // The detail level and coordinate base are passed as their ToString() text,
                    // while the project site is passed as the string it already is.
                    Export.options.AddOption("TessellationLevelOfDetail", Export.ifcDetailLevel.ToString());
                    Export.options.AddOption("CoordinateBase", Export.ifcCoordinateBase.ToString());
                    Export.options.AddOption("ProjectSite", Export.ifcProjectSite);
                }

                // The cancel flag was cleared before the dialog, so only a change made while the
                // dialog was open stops the command here, before any model is opened.
                if (Export.canselExport)
                {
                    TaskDialog.Show("Внимание", "Операция отменена!");
                    return Result.Cancelled;
                }

                // Batch is async void, so control comes back here at its first await that does not
                // finish at once. Execute can then return while the batch is still running, and
                // exceptions raised after that point never reach this catch.
                try
                {
                    Batch();
                }
                catch (Exception e)
                {
                    Export.addLog("Error run Batch: " + e.Message);
                    TaskDialog.Show("Ошибка", e.Message);
                }
            }
            // Succeeded is returned in every case except cancellation: when the names are empty,
            // when Batch throws early, and when it is still running.
            return Result.Succeeded;
        }

        /// <summary>
        /// Exports each chosen model to IFC and, if asked, its sheets to PDF, and uploads the files.
        /// </summary>
        public static async void Batch()
        {
            //create dialog
            IniFile ini = new IniFile(Export.GetDLLFolder() + "/exportbimit.ini");

            // Only the exact text "NO" under Upload turns off uploading; the two addresses are the
            // upload targets for IFC files and for PDF files.
            string uploadStatus = ini.Read("Upload", "Export");
            string urlBatch = ini.Read("Uri_Batch", "Export");
            string urlBatchPdf = ini.Read("Uri_Batch_Pdf", "Export");

            // The progress window is shown modeless, so Batch keeps running while it is open.
            // Every later update passes Export.DtoD(dt), worked out from the start time taken
            // here.
            Form4 form4 = new Form4();
            form4.Text = "Пакетный экспорт моделей";
            // The window stays on top unless the ini value reads exactly "no".
            if (ini.Read("Top", "Logo") != "no") form4.TopMost = true;
            form4.Show();
            DateTime dt = DateTime.Now;
            form4.upd("0", "Начало операции", "Начало операции");

            // Work needs at least one chosen file and an output folder; otherwise only the "no
            // files chosen" message is shown.
            if (Export.files.Count > 0 && Export.path_batch_files != null)
            {
                // Both the IFC and the PDF subfolders are created if absent, even when PDF export
                // is off.
                if (!Directory.Exists(Export.path_batch_files + "\\IFC"))
                {
                    Directory.CreateDirectory(Export.path_batch_files + "\\IFC");
                }

                if (!Directory.Exists(Export.path_batch_files + "\\PDF"))
                {
                    Directory.CreateDirectory(Export.path_batch_files + "\\PDF");
                }

                //load file link (rtv)
                List<string> link_files = new List<string>();
                // This first pass only gathers paths. The list changes are applied after the loop,
                // because changing Export.files while a foreach runs over it would throw
                // InvalidOperationException.
                List<string> del_files = new List<string>();
                List<string> err_files = new List<string>();
                foreach (string path in Export.files)
                {
                    UIDocument uidoc = null;
                    try
                    {
                        // Each model is opened and made the active UI document just to find where
                        // it is saved; an exception is logged and leaves uidoc null.
                        uidoc = Export.app.OpenAndActivateDocument(path);
                    }
                    catch (Exception ex)
                    {
                        Export.addLog("Error uidoc: " + ex.Message);
                    }

                    // A model that fails to open is noted in err_files and later removed from both
                    // the IFC list and the PDF list.
                    if(uidoc == null)
                    {
                        Export.addLog("Ошибка открытия файла: " + path + " исключен из списка");
                        form4.upd(Export.DtoD(dt), "Ошибка открытия файла", "Ошибка открытия файла: " + path + " исключен из списка");
                        err_files.Add(path);
                        continue;
                    }

                    Document doc = null;
                    try
                    {
                        doc = uidoc.Document;
                    }
                    catch (Exception ex)
                    {
                        Export.addLog("Error uidoc: " + ex.Message);
                    }

                    if (doc != null)
                    {
                        // Transmission data is read from the file saved at doc.PathName, so the
                        // links found are those recorded in the saved file.
                        var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(doc.PathName);

                        var transmissionData = TransmissionData.ReadTransmissionData(modelPath);
                        // A null result means the file has no transmission data, and no links are
                        // taken from that model.
                        if (transmissionData != null)
                        {
                            foreach (ElementId id in transmissionData.GetAllExternalFileReferenceIds())
                            {
                                var extRef = transmissionData.GetLastSavedReferenceData(id);
                                var type = extRef.ExternalFileReferenceType;
                                // Only references whose type text is exactly "RevitLink" are
                                // handled; every other external reference type is skipped.
                                if (type.ToString() == "RevitLink")
                                {
                                    // The absolute link path is turned back into a user-visible
                                    // path so that it can be compared with the entries of
                                    // Export.files.
                                    string link_path = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath());
                                    if (Export.link_files)
                                    {
                                        // A link shared by two models, or also chosen directly,
                                        // is queued once.
                                        if (!Export.files.Contains(link_path) && !link_files.Contains(link_path))
                                        {
                                            link_files.Add(link_path);
                                            Export.addLog("Add: " + link_path);
                                        }
                                    }
                                    else
                                    {
                                        // With link export off, every link path found is removed
                                        // from the IFC list, even one the user chose directly. For
                                        // example, if chosen model A links chosen model B, only A
                                        // is exported to IFC.
                                        del_files.Add(link_path);
                                        Export.addLog("Del: " + link_path);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Export.addLog("Ошибка чтения файла: " + path + " исключен из списка");
                        form4.upd(Export.DtoD(dt), "Ошибка чтения файла", "Ошибка чтения файла: " + path + " исключен из списка");
                        err_files.Add(path);
                    }
                }
                // Links are added to the end of the list, so they are exported after the chosen
                // models. Because the first pass is already over, links inside linked models are
                // not followed.
                if (link_files.Count > 0)
                {
                    foreach (string path in link_files)
                    {
                        Export.files.Add(path);
                    }
                }

                if (del_files.Count > 0)
                {
                    foreach (string path in del_files)
                    {
                        // List.Remove drops only the first matching entry and does nothing when
                        // the path is absent.
                        Export.files.Remove(path);
                    }
                }

                if (err_files.Count > 0)
                {
                    foreach (string path in err_files)
                    {
                        // Only failed paths are removed from the PDF list; added or removed links
                        // never change it.
                        Export.files.Remove(path);
                        Export.files_pdf.Remove(path);
                    }
                }

                Export.addLog("Batch transfer " + Export.path_batch_files);
                // The main pass handles each file in turn. A cancel at any check returns at once,
                // which skips the closing message and leaves the button text unchanged.
                foreach (string path in Export.files)
                {
                    if (Export.canselExport) return;
                    Export.addLog("Input file: " + path);
                    Export.ifcFile = false;
                    form4.upd(Export.DtoD(dt), "Экспорт rvt -> ifc", "Экспорт rvt -> ifc " + path);
                    // The name has ".rvt" removed wherever it appears, matching case: "Tower.rvt"
                    // gives "Tower", but "Tower.RVT" stays "Tower.RVT".
                    string docName = Path.GetFileName(path).Replace(".rvt", "");
                    // The detached copy held in Export.doc is used for the whole-model export and
                    // is closed after this file, whichever branch runs.
                    Export.doc = OpenDetached(Export.app, ModelPathUtils.ConvertUserVisiblePathToModelPath(path));
                    if (Export.doc != null)
                    {
                        if (Export.canselExport) return;
                        //Export
                        if (Export.check3D && Export.string3D != null)
                        {
                            // The views are taken from the model opened as the active UI document,
                            // where they are activated and exported.
                            List<View3D> v3D = new FilteredElementCollector(Export.app.OpenAndActivateDocument(path).Document).OfClass(typeof(View3D)).Cast<View3D>().ToList();
                            // view3D replaces Export.views with this model's matching views. If
                            // none match, the count stays 0 and the whole-model export runs
                            // instead.
                            view3D(v3D);
                            Export.addLog("View3D count: " + Export.views.Count.ToString());
                        }

                        // In the view branch, the export runs on the document opened in the UI,
                        // not on the detached copy.
                        if (Export.views.Count > 0)
                        {
                            foreach (View3D vw3 in Export.views)
                            {
                                // Each view is made active, and its detail level and graphics
                                // style parameters are set in a committed transaction, so those
                                // changes stay in the model opened in the UI. If any step throws,
                                // the view is skipped.
                                bool active = false;
                                Export.ifcFile = false;
                                try{
                                    Export.app.ActiveUIDocument.ActiveView = vw3;
                                    using (Transaction t = new Transaction(Export.app.ActiveUIDocument.Document)){
                                        t.Start("Change to 3D view");  
                                        vw3.get_Parameter(BuiltInParameter.VIEW_DETAIL_LEVEL).Set(3);
                                        vw3.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE).Set(6);
                                        t.Commit();
                                        active = true;
                                    }                          
                                }catch (Exception ex){
                                    Export.addLog("Activate View3D error: " + ex.Message);
                                }

                                if (!active) continue;

                                // Each view gets its own output named after the model and the
                                // view, for example "Tower_Coord.ifczip".
                                string flnm=docName + "_" + vw3.Name;
                                // The export runs inside a transaction that is rolled back whether
                                // the export succeeds, fails or throws, so changes made while
                                // exporting are not kept.
                                using (Transaction t = new Transaction(Export.app.ActiveUIDocument.Document)){
                                    t.Start(Export.app.ActiveUIDocument.Document.PathName); 

                                    try
                                    {
                                        // A view export forces these two options to "true" and
                                        // filters by the active view. They stay on the shared
                                        // options object until the whole-model branch sets them
                                        // again.
                                        Export.options.AddOption("UseActiveViewGeometry", "true");
                                        Export.options.AddOption("IncludeSiteElevation", "true");
                                        Export.options.FilterViewId = Export.app.ActiveUIDocument.ActiveView.Id; //set 3D filter
                                        // Export returns false when no file is written, and then
                                        // the file is neither uploaded nor deleted.
                                        bool flag = Export.app.ActiveUIDocument.Document.Export(Export.path_batch_files + "\\IFC", flnm + Export.fileType, Export.options);
                                        if (flag)
                                        {
                                            t.RollBack();
                                            Export.addLog("Exports create View3D file " + Export.path_batch_files + "\\IFC\\" + flnm + Export.fileType + " : " + flag.ToString());
                                            form4.upd(Export.DtoD(dt), "Файл экспорта View3D создан", "Создан View3D файл " + Export.path_batch_files + "\\IFC\\" + flnm + Export.fileType);
                                            form4.updStat(1);
                                            Export.ifcFile = true;
                                        }
                                        else
                                        {
                                            Export.addLog("Exports View3D error");
                                            t.RollBack();
                                            form4.upd(Export.DtoD(dt), "Файл экспорта View3D не создан", "Файл экспорта View3D не создан");
                                            form4.updStat(2);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Export.addLog("Exports View3D error: " + ex.Message);
                                        t.RollBack();
                                        form4.upd(Export.DtoD(dt), "Файл экспорта View3D не создан: " + ex.Message, "Файл экспорта View3D не создан: " + ex.Message);
                                        form4.updStat(2);
                                    }
                                }

                                // The cancel check comes before the upload, so an exported file
                                // can be left in the IFC folder when a cancel arrives here.
                                if (Export.canselExport) return;

                                //Отправка файла на сайт
                                if (Export.ifcFile)
                                {
                                    // After a successful export the local file is deleted once the
                                    // upload attempt ends, whether the upload succeeded, failed,
                                    // threw, or was switched off.
                                    if (uploadStatus != "NO")
                                    {
                                        form4.upd(Export.DtoD(dt), "Отправка View3D на сайт", "Отправка View3D на сайт файла " + Export.path_batch_files + "\\IFC\\" + flnm + Export.fileType);
                                        try
                                        {
                                            // The multipart boundary includes the current time,
                                            // formatted with the invariant culture so that it does
                                            // not depend on local settings.
                                            var content = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                            // A using declaration disposes the stream at the end
                                            // of this try block, so the file is closed before the
                                            // File.Delete call below.
                                            using var data = new FileStream(Export.path_batch_files + "\\IFC\\" + flnm + Export.fileType, FileMode.Open);
                                                content.Add(new StreamContent(data), "file", Path.GetFileName(Export.path_batch_files + "\\IFC\\" + flnm + Export.fileType));

                                            // Post blocks until the server answers, and only
                                            // reading the response body is awaited.
                                            HttpResponseMessage response = Post(urlBatch, content);
                                            var resText = await response.Content.ReadAsStringAsync();
                                            Export.addLog("XML: " + resText);
                                            // A transfer counts as sent only when the status is
                                            // exactly OK; for example, 201 Created passes
                                            // IsSuccessStatusCode but is still reported as a
                                            // failure.
                                            if (response.IsSuccessStatusCode && response.StatusCode.ToString() == "OK")
                                            {
                                                Export.addLog("Post View3D file: " + Path.GetFileName(Export.path_batch_files + "\\IFC\\" + flnm + Export.fileType) + " Status: " + response.StatusCode.ToString());
                                                form4.upd(Export.DtoD(dt), "Файл View3D отправлен", "Файл View3D отправлен");
                                                form4.updStat(3);
                                            }
                                            else
                                            {
                                                Export.addLog("Error View3D post file " + Path.GetFileName(Export.path_batch_files + "\\IFC\\" + flnm + Export.fileType) + " Status:" + response.StatusCode.ToString());
                                                form4.upd(Export.DtoD(dt), "Ошибка передачи View3D файла", "Ошибка передачи View3D файла");
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Export.addLog("Exports step2 error: " + e.Message);
                                            form4.upd(Export.DtoD(dt), "Ошибка передачи View3D файла" + e.Message, "Ошибка передачи View3D файла" + e.Message);
                                        }
                                    }
                                    else
                                    {
                                        form4.upd(Export.DtoD(dt), "Без передачи View3D файла", "Без передачи View3D файла");
                                    }
                                    //Delete Export File
                                    File.Delete(Export.path_batch_files + "\\IFC\\" + flnm + Export.fileType);
                                }
                            }
                            // Clearing the list means a later model that does not reach view3D
                            // cannot be exported with this model's views.
                            Export.views.Clear();
                        }
                        else
                        {
                            //Export
                            using (Transaction t = new Transaction(Export.doc))
                            {
                                // The transaction is named after the file path; like the view
                                // exports, it is always rolled back.
                                t.Start(Export.doc.PathName);

                                try
                                {
                                    // A whole-model export uses the user's own choices for
                                    // active-view geometry and site elevation, and no view filter.
                                    // These overwrite the values a view export may have set earlier
                                    // on the shared options object.
                                    Export.options.FilterViewId = ElementId.InvalidElementId;
                                    Export.options.AddOption("UseActiveViewGeometry", Export.ifcUseActiveViewGeometry.ToString());
                                    Export.options.AddOption("IncludeSiteElevation", Export.ifcIncludeSiteElevation.ToString());
                                    // A whole-model export writes the model name plus the chosen
                                    // extension, for example "Tower.ifc".
                                    bool flag = Export.doc.Export(Export.path_batch_files + "\\IFC", docName + Export.fileType, Export.options);
                                    if (flag)
                                    {
                                        t.RollBack();
                                        Export.addLog("Exports create file " + Export.path_batch_files + "\\IFC\\" + docName + Export.fileType + " : " + flag.ToString());
                                        form4.upd(Export.DtoD(dt), "Файл экспорта создан", "Создан файл " + Export.path_batch_files + "\\IFC\\" + docName + Export.fileType);
                                        form4.updStat(1);
                                        Export.ifcFile = true;
                                    }
                                    else
                                    {
                                        Export.addLog("Exports error");
                                        t.RollBack();
                                        form4.upd(Export.DtoD(dt), "Файл экспорта не создан", "Файл экспорта не создан");
                                        form4.updStat(2);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Export.addLog("Exports error: " + ex.Message);
                                    t.RollBack();
                                    form4.upd(Export.DtoD(dt), "Файл экспорта не создан: " + ex.Message, "Файл экспорта не создан: " + ex.Message);
                                    form4.updStat(2);
                                }
                            }

                            if (Export.canselExport) return;

                            //Отправка файла на сайт
                            if (Export.ifcFile)
                            {
                                if (uploadStatus != "NO")
                                {
                                    form4.upd(Export.DtoD(dt), "Отправка на сайт", "Отправка на сайт файла " + Export.path_batch_files + "\\IFC\\" + docName + Export.fileType);
                                    try
                                    {
                                        var content = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        // As with the view files, the stream is closed at the end
                                        // of the try block, before the file is deleted.
                                        using var data = new FileStream(Export.path_batch_files + "\\IFC\\" + docName + Export.fileType, FileMode.Open);
                                        content.Add(new StreamContent(data), "file", Path.GetFileName(Export.path_batch_files + "\\IFC\\" + docName + Export.fileType));

                                        HttpResponseMessage response = Post(urlBatch, content);
                                        var resText = await response.Content.ReadAsStringAsync();
                                        Export.addLog("XML: " + resText);
                                        if (response.IsSuccessStatusCode && response.StatusCode.ToString() == "OK")
                                        {
                                            Export.addLog("Post file: " + Path.GetFileName(Export.path_batch_files + "\\IFC\\" + docName + Export.fileType) + " Status: " + response.StatusCode.ToString());
                                            form4.upd(Export.DtoD(dt), "Файл отправлен", "Файл отправлен");
                                            form4.updStat(3);
                                        }
                                        else
                                        {
                                            Export.addLog("Error post file " + Path.GetFileName(Export.path_batch_files + "\\IFC\\" + docName + Export.fileType) + " Status:" + response.StatusCode.ToString());
                                            form4.upd(Export.DtoD(dt), "Ошибка передачи файла", "Ошибка передачи файла");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Export.addLog("Exports step2 error: " + e.Message);
                                        form4.upd(Export.DtoD(dt), "Ошибка передачи файла" + e.Message, "Ошибка передачи файла" + e.Message);
                                    }
                                }
                                else
                                {
                                    form4.upd(Export.DtoD(dt), "Без передачи файла", "Без передачи файла");
                                }
                                //Delete Export File
                                File.Delete(Export.path_batch_files + "\\IFC\\" + docName + Export.fileType);
                            }
                        }
                        // The detached copy is closed once exported, so a batch does not keep every
                        // model open.
                        Export.doc.Close(false);
                    }
                    else
                    {
                        // OpenDetached returns null after logging its own error, so a failed file
                        // is only reported here and the loop goes on to the next file.
                        Export.addLog("Open file error");
                        form4.upd(Export.DtoD(dt), "Ошибка открытия файла", "Ошибка открытия файла");
                        form4.updStat(2);
                    }
                }

                // The PDF stage runs only above version 2021, since PDFExportOptions and the
                // Document.Export overload that takes view ids exist in Revit only from 2022.
                if (Export.versionRevit > 2021)
                {
                    Export.addLog("Create PDF: " + Export.pdf_files.ToString());
                    if (Export.pdf_files)
                    {
                        // The PDF list is handled separately from the IFC list; link handling
                        // never added links to it or removed them from it.
                        foreach (string path in Export.files_pdf)
                        {
                            // As in the IFC stage, a file that fails to open is skipped.
                            UIDocument uidoc;
                            try
                            {
                                // The model is opened in the UI again, even if the IFC pass
                                // already opened it.
                                uidoc = Export.app.OpenAndActivateDocument(path);
                            }
                            catch (Exception ex)
                            {
                                Export.addLog("Error uidoc: " + ex.Message);
                                form4.upd(Export.DtoD(dt), "Ошибка открытия файла", "Ошибка открытия файла: " + path);
                                continue;
                            }
                            Document doc = uidoc.Document;

                            // Only sheets are selected; every other view type flag is false, so
                            // the filter below keeps just sheets.
                            InputParams inputParams = new InputParams { DrawingSheet = true, ThreeD = false, Detail = false, Elevation = false, FloorPlan = false, Section = false, Rendering = false };

                            if (Export.canselExport) return;

                            if (doc != null)
                            {
                                Export.addLog("Input file: " + path);
                                Export.pdfFile = false;
                                form4.upd(Export.DtoD(dt), "Экспорт rvt -> pdf", "Экспорт rvt -> pdf " + path);
                                // As with IFC, the PDF export runs in a transaction that is rolled
                                // back on every path.
                                using (Transaction t = new Transaction(doc))
                                {
                                    t.Start("Export PDF");

                                    // Templates and views that cannot be printed are excluded
                                    // before the type test.
                                    var viewCollector =
                                        new FilteredElementCollector(doc).OfClass(typeof(View))
                                            .Cast<View>()
                                            .Where(vw => !vw.IsTemplate && vw.CanBePrinted && ((inputParams.DrawingSheet && vw.ViewType == ViewType.DrawingSheet)
                                                                                                   || (inputParams.ThreeD && vw.ViewType == ViewType.ThreeD)
                                                                                                   || (inputParams.Detail && vw.ViewType == ViewType.Detail)
                                                                                                   || (inputParams.Elevation && vw.ViewType == ViewType.Elevation)
                                                                                                   || (inputParams.FloorPlan && vw.ViewType == ViewType.FloorPlan)
                                                                                                   || (inputParams.Rendering && vw.ViewType == ViewType.Rendering)
                                                                                                   || (inputParams.Section && vw.ViewType == ViewType.Section)));


                                    var views = viewCollector.ToList();

                                    //The list of ElementId of views to be printed in a same single file
                                    IList<ElementId> ViewIdList = new List<ElementId>();

                                    for (int i = 0; i < views.Count; i++)
                                    {
                                        Export.addLog(views[i].Name + ", view type is: " + views[i].ViewType.ToString());
                                        ViewIdList.Add(views[i].Id);
                                    }

                                    // With no printable sheets, nothing is exported, the
                                    // transaction is rolled back and pdfFile stays false, so the
                                    // upload is skipped.
                                    if (0 < views.Count)
                                    {
                                        // Export views to a single PDF file.                       
                                        PDFExportOptions exportOptions = new PDFExportOptions();
                                        // Combine puts all sheets into one file named after the
                                        // document title. The upload and delete steps below build
                                        // the path as title plus ".pdf".
                                        exportOptions.FileName = doc.Title;
                                        exportOptions.Combine = true;
                                        exportOptions.PaperOrientation = PageOrientationType.Auto;
                                        exportOptions.PaperPlacement = PaperPlacementType.Center;

                                        string exportFolderPath = Export.path_batch_files + "\\PDF";
                                        try
                                        {
                                            bool flag = doc.Export(exportFolderPath, ViewIdList, exportOptions);
                                            if (flag)
                                            {
                                                t.RollBack();
                                                Export.addLog("Exports create file " + Export.path_batch_files + "\\PDF\\" + doc.Title + ".pdf : " + flag.ToString());
                                                Export.pdfFile = true;
                                                form4.upd(Export.DtoD(dt), "Файл экспорта pdf создан", "Создан файл " + Export.path_batch_files + "\\PDF\\" + doc.Title + ".pdf");
                                                // PDF results use status codes 4 and 5, where IFC
                                                // uses 1 and 3; a failed PDF export does not call
                                                // updStat.
                                                form4.updStat(4);
                                            }
                                            else
                                            {
                                                Export.addLog("Exports pdf error");
                                                t.RollBack();
                                                form4.upd(Export.DtoD(dt), "Файл экспорта pdf не создан", "Файл экспорта pdf не создан");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Export.addLog("Exports pdf error: " + ex.Message);
                                            t.RollBack();
                                            form4.upd(Export.DtoD(dt), "Файл экспорта pdf не создан: " + ex.Message, "Файл экспорта pdf не создан: " + ex.Message);
                                        }
                                    }
                                    else
                                    {
                                        Export.addLog("No pdf cteate: " + views.Count.ToString() + " / " + ViewIdList.Count.ToString());
                                        t.RollBack();
                                        form4.upd(Export.DtoD(dt), "Файл экспорта pdf не создан: нет данных", "Файл экспорта pdf не создан: нет данных");
                                    }
                                }
                            }

                            if (Export.canselExport) return;

                            //Отправка файла на сайт
                            Export.addLog("Upload pdf: " + Export.pdfFile.ToString() + " " + uploadStatus);
                            // pdfFile is reset for each file just before its export, so a true
                            // value here always comes from this model.
                            if (Export.pdfFile)
                            {
                                if (uploadStatus != "NO")
                                {
                                    Export.addLog("Send file " + Export.path_batch_files + "\\PDF\\" + doc.Title + ".pdf");
                                    form4.upd(Export.DtoD(dt), "Отправка на сайт", "Отправка на сайт файла " + Export.path_batch_files + "\\PDF\\" + doc.Title + ".pdf");
                                    try
                                    {
                                        var content = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        // The stream is closed at the end of the try block, so the
                                        // PDF can be deleted afterwards.
                                        using var data = new FileStream(Export.path_batch_files + "\\PDF\\" + doc.Title + ".pdf", FileMode.Open);
                                        content.Add(new StreamContent(data), "file", Path.GetFileName(Export.path_batch_files + "\\PDF\\" + doc.Title + ".pdf"));

                                        // PDFs go to their own address, read from the ini under
                                        // Uri_Batch_Pdf.
                                        HttpResponseMessage response = Post(urlBatchPdf, content);
                                        var resText = await response.Content.ReadAsStringAsync();
                                        Export.addLog("XML: " + resText);
                                        if (response.IsSuccessStatusCode && response.StatusCode.ToString() == "OK")
                                        {
                                            Export.addLog("Post file: " + Path.GetFileName(Export.path_batch_files + "\\PDF\\" + doc.Title + ".pdf") + " Status: " + response.StatusCode.ToString());
                                            form4.upd(Export.DtoD(dt), "Файл отправлен", "Файл отправлен");
                                            form4.updStat(5);
                                        }
                                        else
                                        {
                                            Export.addLog("Error post file " + Path.GetFileName(Export.path_batch_files + "\\PDF\\" + doc.Title + ".pdf") + " Status:" + response.StatusCode.ToString());
                                            form4.upd(Export.DtoD(dt), "Ошибка передачи файла", "Ошибка передачи файла");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Export.addLog("Exports step3 error: " + e.Message);
                                        form4.upd(Export.DtoD(dt), "Ошибка передачи файла" + e.Message, "Ошибка передачи файла" + e.Message);
                                    }
                                }
                                else
                                {
                                    form4.upd(Export.DtoD(dt), "Без передачи файла", "Без передачи файла");
                                }
                                //Delete Export File
                                File.Delete(Export.path_batch_files + "\\PDF\\" + doc.Title + ".pdf");
                            }
                            else
                            {
                                Export.addLog("No send file pdf");
                            }
                        }
                    }
                }

                // This closing message appears only when both stages finish without a cancel.
                form4.upd(Export.DtoD(dt), "Операция окончена", "Операция окончена");
            }
            else
            {
                form4.upd(Export.DtoD(dt), "Операция отменена, файлы не выбраны", "Операция отменена, файлы не выбраны");
            }

            // The button text changes only at the very end, including the "no files chosen" path.
            form4.button1.Text = "Закрыть";
            form4.button1.Update();


        }

        //Отправляем файл
        public static HttpResponseMessage Post(string uri, MultipartFormDataContent content)
        {
            // Each call creates its own HttpClient and adds Export.projectToken as the X-TOKEN-KEY
            // header; the log records only the header names, not their values.
            using (var httpClient = new HttpClient()){
                httpClient.DefaultRequestHeaders.Add("X-TOKEN-KEY", Export.projectToken);
                Export.addLog("URI: " + uri);
                Export.addLog("Header: " + string.Join(", ", httpClient.DefaultRequestHeaders.Select(h => h.Key)));
                // Result blocks the calling thread until the response arrives. Failures come out
                // as an exception, which the upload blocks in Batch catch.
                return httpClient.PostAsync(uri, content).Result;
            }
        }

        //Открывает и возвращает документ
        public static Document OpenDetached(UIApplication app, ModelPath path)
        {
            // Returns the opened document, or null after logging when opening throws; callers test
            // for null and close the document themselves.
            Document doc = null;
            try {
                OpenOptions openOptions = new OpenOptions();
                // The model is detached from its central file, so the batch never locks or syncs
                // with the central model.
                openOptions.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;

                // OpenDocumentFile opens the model without showing it in the UI, which is why
                // Batch needs a separate UI open for the view exports.
                doc = app.Application.OpenDocumentFile(path, openOptions);
            }catch (Exception ex) {
                Export.addLog("OpenDetached error: " + ex.Message);
            }
            return doc;
        }
    }
}
