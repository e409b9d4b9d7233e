/*
 * Picks a target server model, exports the open Revit document to IFC and, when enabled, to a
 * combined PDF of its sheets, then uploads each file as a multipart POST and deletes the local
 * copy. Execute runs Models and then Exports. Models fills the selected model from a list fetched
 * by ChoosModel. Exports builds IFCExportOptions from values the settings dialog leaves in
 * Export's static fields, then exports either the whole model or one file per matching 3D view.
 * All of these steps share state only through static fields on Export (doc, modelUuid, options,
 * ifcFile, pdfFile, canselExport, views, files), so the order of calls matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Revit.Async;

namespace Selmemex {
    /// <summary>
    /// Manual mode lets the command open its own transactions, which Exports does for the view
    /// settings and for every export.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class ExportSelmemex : IExternalCommand {
        /// <summary>
        /// Returns Succeeded even when Models or Exports throws; errors go to the log and a dialog,
        /// and message is never set.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            // Sets up Revit.Async with this command's UI application before anything else in the
            // command runs.
            RevitTask.Initialize(commandData.Application);
            // The open model is exported; a batch leaves Export.doc at the last model it opened.
            Export.doc = commandData.Application.ActiveUIDocument?.Document;
            Export.ifcFile = false;
            // A failure in Models does not stop Exports. Exports checks only projectName, so it
            // can still run with modelUuid left null by Models.
            try {
                Models();
            }
            catch (Exception e) { Export.addLog("Error run Models: " + e.Message);
                TaskDialog.Show("Ошибка", e.Message);
            }
            try {
                Exports();
            }
            catch (Exception e) { Export.addLog("Error run Exports: " + e.Message);
                TaskDialog.Show("Ошибка", e.Message);
            }
            
            // Both flags are cleared when Execute returns, which comes after Models and the synchronous
            // part of Exports, not necessarily after Exports finishes. The settings dialog in
            // Exports is shown only while ifcFile is false, so it is cleared on entry as well: a
            // per-view or batch export that ends later leaves it true.
            Export.ifcFile = false;
            Export.pdfFile = false;
            return Result.Succeeded;
        }

        /// <summary>
        /// Waits for the model list, so the model picker has closed before Execute moves on to
        /// Exports.
        /// </summary>
        public static void Models(){
            // Both are cleared first, so a picker that closes without a choice leaves modelUuid
            // null and the check below takes the error path.
            Export.modelName = null;
            Export.modelUuid = null;
            // With no project token, no list is fetched and no picker is shown; control falls
            // through to clear ifcFile.
            if (Export.projectToken != null){
                // Blocks the Revit thread until Modlist completes; its result is read back from
                // Export.listModels, not from the task.
                Task.Run(() => ChoosModel.Modlist()).Wait();
                if (Export.listModels != null){
                    // The modal picker's choice comes back through Export.modelUuid and
                    // Export.modelName, which are read right after ShowDialog returns.
                    MainForm choosModel = new MainForm(Export.listModels);
                    choosModel.ShowDialog();
                    if (Export.modelUuid != null){
                        Export.addLog("Selected model: "+Export.modelName + " | "+Export.modelUuid);
                        // The ribbon button's tooltip then names the current project and the
                        // chosen model.
                        Export.pExport.ToolTip= "Экспорт проект: "+Export.projectName+ " модель: "+Export.modelName+" на Selmemex";
                        // Only a successful pick returns here; every other path reaches the
                        // ifcFile reset below.
                        return;
                    }
                    else{
                        Export.addLog("Error selected model");
                    }
                }
            }
            // Leaves ifcFile false so Exports shows its settings dialog instead of skipping the
            // whole export block.
            Export.ifcFile = false;
        }

        /// <summary>
        /// Runs synchronously up to its first await, the read of the first upload's response, and
        /// continues from there as a continuation. A run that returns early on cancel or on a
        /// missing IFC version skips the closing lines that relabel the progress button.
        /// </summary>
        public static async void Exports(){
            // The flag is checked between steps. When it is true at a check, the method returns at
            // once, leaving any file not yet deleted on disk and the progress window as it is.
            Export.canselExport = false;
            Form4 progress = new Form4();
            progress.Text = "Экспорт модели";
            // The ini file sits next to the add-in DLL and supplies the export folder, the upload
            // switch, and the model and upload URI templates read below.
            IniFile iniFile = new IniFile(Export.GetDLLFolder() + "/exportbimit.ini");            
            // The window stays on top unless this ini value is exactly "no"; any other value keeps
            // TopMost.
            if (iniFile.Read("Top", "Logo") != "no") {
                progress.TopMost = true;
            }

            // Set here so the error branch at the end can report elapsed time. It is reset before
            // the IFC export, so the shown times count from that step.
            DateTime timeStart = DateTime.Now;
            Export.addLog("Export file project: "+Export.projectName+" model: "+ Export.modelName+" uuid: "+Export.modelUuid);
            // Only projectName is tested. A missing model name gives base names such as "P1_" with
            // nothing after the underscore.
            if (Export.projectName != null){
                string dir =  iniFile.Read("Path","Export");
                // Uploads are turned off only when this value is exactly "NO". The match is
                // case-sensitive, unlike the "no" test for the window above.
                string upload =  iniFile.Read("Upload","Export");
                // The IFC and PDF subfolders under dir hold files only until each is uploaded or
                // skipped, after which the file is deleted.
                if (!Directory.Exists(dir)){
                    Directory.CreateDirectory(dir);
                }
                if (!Directory.Exists(dir+"\\IFC")){
                    Directory.CreateDirectory(dir+"\\IFC");
                }
                if (!Directory.Exists(dir+"\\PDF")){
                    Directory.CreateDirectory(dir+"\\PDF");
                }
                // A new options object for each run, so AddOption values from an earlier run do
                // not carry over through the static field.
                Export.options = new IFCExportOptions();
                bool export = false;
                // When ifcFile is already true, the dialog and the entire export block are skipped
                // and only the closing lines run. The 3D filter and view list are cleared first,
                // so the dialog starts empty.
                if (!Export.ifcFile){
                    Export.check3D = false;
                    Export.string3D = null;
                    Export.views.Clear();
                    Form3 settings = new Form3(false);
                    settings.ShowDialog();
                    // No IFC version aborts before the progress window is shown, so there is
                    // nothing to close.
                    if (Export.ifcVersion == null){
                        Export.addLog("Exports error: Не выбрана IFCVersion");
                        TaskDialog.Show("Exports error: Не выбрана IFCVersion", "Операция отменена!");
                        return;
                    } 
                    else{
                        
                        // The dialog's label text is matched exactly. Any label not listed falls
                        // back to IFC2x3CV2; for example, "IFC 4 file format" gives IFC4.
                        switch (Export.ifcVersion){
                            case "IFC 2x3 file format":
                                Export.options.FileVersion = IFCVersion.IFC2x3;
                                break;
                            case "IFC GSA COBIE 2010 file format":
                                Export.options.FileVersion = IFCVersion.IFCCOBIE;
                                break;
                            case "IFC 2x3 Coordination View 2.0 file format":
                                Export.options.FileVersion = IFCVersion.IFC2x3CV2;
                                break;
                            case "IFC2x3 Extended FM Handover View":
                                Export.options.FileVersion = IFCVersion.IFC2x3FM;
                                break;
                            case "IFC2x3 Basic FM Handover Vie":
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
                        // A null file type only logs. It skips the whole export, including the PDF
                        // part, and goes to the closing lines.
                        if (Export.ifcFileType == null){
                            Export.addLog("Exports error: Не выбран IFCFileType");
                        } 
                        else {
                            

                            // The IFCFileType option chooses plain or zipped output.
                            // Export.fileType becomes the extension used for the export name, the
                            // upload and the delete. Any text other than "IFC" gives ".ifczip".
                            switch (Export.ifcFileType){
                                case "IFC":
                                    Export.options.AddOption("IFCFileType","0");
                                    Export.fileType = ".ifc";
                                    break;
                                case "Zipped IFC":
                                    Export.options.AddOption("IFCFileType","2");
                                    Export.fileType = ".ifczip";
                                    break;
                                default:
                                    Export.options.AddOption("IFCFileType","2");
                                    Export.fileType = ".ifczip";
                                    break;
                            }
                            // The three dialog labels map to boundary levels 0, 1 and 2; any other
                            // value, including null, gives 0.
                            switch (Export.ifcSpaceBoundaryLevel){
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

                            // From here on, each dialog field is copied into the options. Boolean
                            // values become the strings "True" or "False" through ToString.
                            Export.options.WallAndColumnSplitting = Export.ifWallAndColumnSplitting;
                            
                            Export.options.AddOption("IncludeSteelElements", Export.ifIncludeSteelElements.ToString());
                            Export.options.AddOption("Export2DElements", Export.ifcExport2DElements.ToString()); 
                            Export.options.AddOption("VisibleElementsOfCurrentView", Export.ifExportVisibleElementsInView.ToString());
                            // ExportRoomsInView is added only when export is limited to visible
                            // elements; otherwise the exporter's default stays.
                            if (Export.ifExportVisibleElementsInView){
                                Export.options.AddOption("ExportRoomsInView", Export.ifExportRoomsInView.ToString());
                            }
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
                            Export.options.AddOption("TessellationLevelOfDetail", Export.ifcDetailLevel.ToString());
                            Export.options.AddOption("CoordinateBase", Export.ifcCoordinateBase.ToString());
                            // ProjectSite is passed on exactly as the dialog left it.
                            Export.options.AddOption("ProjectSite",Export.ifcProjectSite);

                            // Modeless, so the export below keeps running on this thread while the
                            // window shows status.
                            progress.Show();
                            timeStart = DateTime.Now;
                            progress.upd("0", "Экспорт в ifc", "Экспорт->ifc "+Export.doc.PathName);
                            Export.addLog("Exports create file begin");
                            List<string> addLinks = new List<string>();
                            List<string> delLinks = new List<string>();
                            // Reads the reference data last saved with the file at doc.PathName,
                            // so only links stored in the saved file are seen, not unsaved link
                            // changes.
                            ModelPath path = ModelPathUtils.ConvertUserVisiblePathToModelPath(Export.doc.PathName);
                            TransmissionData transData = TransmissionData.ReadTransmissionData(path);
                            if (transData != null) {
                                var extRefIds = transData.GetAllExternalFileReferenceIds();
                                foreach (ElementId id in extRefIds){
                                    ExternalFileReference extRef = transData.GetLastSavedReferenceData(id);
                                    var extRefType = extRef.ExternalFileReferenceType;
                                    // Compares the enum's name, so only references of type
                                    // RevitLink are collected.
                                    if (extRefType.ToString()== "RevitLink"){
                                        var path2 = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath());
                                        // With link_files on, each link path not yet in
                                        // Export.files is queued to be added; with it off, every
                                        // link path is queued to be removed. For example, a model
                                        // linking "B.rvt" adds "B.rvt" once, and later runs skip
                                        // it because it is already in files.
                                        if (Export.link_files){
                                            if(!Export.files.Contains(path2)){
                                                addLinks.Add(path2);
                                                Export.addLog("Add: " + path2);
                                            
                                            }
                                        }
                                        else{
                                                delLinks.Add(path2);
                                                Export.addLog("Del: " + path2);
                                            
                                        }
                                    }
                                }
                            }
                            if (addLinks.Count > 0){
                                
                                foreach (var link in addLinks){
                                    Export.files.Add(link);
                                }
                            }
                            if (delLinks.Count>0){
                                foreach (var link in delLinks){
                                    Export.files.Remove(link);
                                }
                            }
                            
                            if(Export.canselExport){return;}
                            // From here on, ifcFile is true only after a successful export. It
                            // gates both the upload and the delete of the local file.
                            Export.ifcFile = false;
                            progress.upd(Export.DtoD(timeStart), "Экспорт rvt -> ifc", "Экспорт rvt -> ifc ");
                            // For example, project "P1" and model "M1" give "P1_M1", so the zipped
                            // export is written as dir\IFC\P1_M1.ifczip.
                            string baseName = Export.projectName + "_" + Export.modelName;
                            if(Export.canselExport){return;}
                            // PackSelmemex.view3D fills Export.views from all 3D views in the
                            // document, using the filter text chosen in the settings dialog. When
                            // the list stays empty, the whole model is exported instead.
                            if (Export.check3D && Export.string3D != null){
                                PackSelmemex.view3D(new FilteredElementCollector(Export.doc).OfClass(typeof(View3D)).Cast<View3D>().ToList());
                                Export.addLog("View3D count: " + Export.views.Count);
                            }
                            // A non-empty view list makes one export per view. Otherwise the whole
                            // document is exported once under baseName.
                            if (Export.views.Count > 0){
                                
                                // For each view: activate it and change its display settings, find
                                // or create the matching sub-model on the server, export only that
                                // view, upload the file to the sub-model, then delete it.
                                foreach (View3D view in Export.views){
                                    bool active = false;
                                    // Cleared for each view, so a failure in one view does not let
                                    // the previous view's success trigger an upload.
                                    Export.ifcFile = false;
                                    try{
                                        // If activation or the parameter change throws, active
                                        // stays false and this view is skipped without an export.
                                        Export.app.ActiveUIDocument.ActiveView = view;
                                        // This transaction is committed, not rolled back, so the
                                        // two view parameter changes stay in the document after
                                        // the export.
                                        using (Transaction transaction6 = new Transaction(Export.app.ActiveUIDocument.Document)){
                                            transaction6.Start("Change to 3D view");
                                            view.get_Parameter(BuiltInParameter.VIEW_DETAIL_LEVEL).Set(3);
                                            view.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE).Set(6);
                                            transaction6.Commit();
                                            active = true;
                                        }
                                    }
                                    catch (Exception e){
                                        Export.addLog("Activate View3D error: " + e.Message);
                                    }
                                    if (active){ 
                                        // The view name is also the file name, so two views with
                                        // the same name write, upload and delete the same path one
                                        // after another.
                                        string modelName = view.Name;
                                        // The sub-model is looked up by view name, and the result
                                        // comes back through Export.subModelUuid.
                                        Task.Run(() => ChoosModel.SubModlist(view.Name)).Wait();
                                        // When no sub-model exists, one is created under the
                                        // selected model. The AddBranch template's {title} and
                                        // {parentUuid} are filled from the view name and the model
                                        // uuid, and the new uuid is taken from the JSON response
                                        // left in Export.addModellUuid.
                                        if (Export.subModelUuid == null){
                                            string uriM = iniFile.Read("AddBranch","Models");
                                            uriM = uriM.Replace("{title}",view.Name); 
                                            uriM = uriM.Replace("{parentUuid}",Export.modelUuid);  
                                            Task.Run(() => ChoosModel.AddModel(uriM)).Wait();
                                            dynamic info = JsonConvert.DeserializeObject<dynamic>(Export.addModellUuid);
                                            Export.subModelUuid = info.uuid;
                                        }
                                        // The export runs inside a transaction that is rolled back
                                        // on success, failure and exception alike, so any document
                                        // changes made during export are discarded.
                                        using (Transaction transaction = new Transaction(Export.app.ActiveUIDocument.Document)){
                                            transaction.Start(Export.app.ActiveUIDocument.Document.PathName);
                                            try{
                                                // For per-view exports these two options are forced
                                                // to true, overriding the dialog values used for
                                                // whole-model exports. FilterViewId limits the
                                                // export to the view just activated and is replaced
                                                // on each pass.
                                                Export.options.AddOption("UseActiveViewGeometry","true");
                                                Export.options.AddOption("IncludeSiteElevation","true");
                                                Export.options.FilterViewId = Export.app.ActiveUIDocument.ActiveView.Id;
                                                export = Export.app.ActiveUIDocument.Document.Export(dir + "\\IFC", modelName + Export.fileType, Export.options);
                                                if (export){
                                                    transaction.RollBack();
                                                    Export.addLog("Exports create View3D file " + dir + "\\IFC\\" + modelName + Export.fileType + " : " + export);
                                                    progress.upd(Export.DtoD(timeStart), "Файл экспорта View3D создан", "Создан View3D файл " + dir + "\\IFC\\" + modelName + Export.fileType);
                                                    progress.updStat(1);
                                                    Export.ifcFile =true;
                                                }
                                                else{
                                                    Export.addLog("Exports View3D error");
                                                    transaction.RollBack();
                                                    progress.upd(Export.DtoD(timeStart), "Файл экспорта View3D не создан", "Файл экспорта View3D не создан");
                                                    progress.updStat(2);
                                                }
                                            }
                                            catch (Exception e){
                                                Export.addLog("Exports View3D error: " + e.Message);
                                                transaction.RollBack();
                                                progress.upd(Export.DtoD(timeStart), "Файл экспорта View3D не создан: " + e.Message, "Файл экспорта View3D не создан: "+ e.Message);
                                                progress.updStat(2); 
                                            }
                                        }
                                        // Cancelling here leaves this view's file on disk, because
                                        // its delete comes later.
                                        if(Export.canselExport){return;}
                                        // ifcFile is set again for each view, so only a view
                                        // whose export succeeded is uploaded.
                                        if (Export.ifcFile){
                                            if (upload != "NO"){
                                                progress.upd(Export.DtoD(timeStart), "Отправка View3D на сайт", "Отправка View3D на сайт файла "+ dir + "\\IFC\\" + modelName + Export.fileType);
                                                try{
                                                    // The URI template's {modeluuid} is filled with the
                                                    // sub-model's uuid, so each view's file goes to its
                                                    // own sub-model.
                                                    string path1 = iniFile.Read("Uri", "Export");
                                                    path1 = path1.Replace("{modeluuid}", Export.subModelUuid);
                                                    // The multipart boundary includes the current time
                                                    // in invariant format, so it does not depend on the
                                                    // user's culture settings.
                                                    var formData = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture));
                                                    using FileStream fileStream = new FileStream(dir + "\\IFC\\" + modelName + Export.fileType, FileMode.Open);
                                                    formData.Add(new StreamContent(fileStream), "file", Path.GetFileName(dir + "\\IFC\\" + modelName + Export.fileType));
                                                    // Post returns the response synchronously. Only
                                                    // reading the body below is awaited.
                                                    HttpResponseMessage resultPOST = PackSelmemex.Post(path1, formData);
                                                    // On the first upload of a run, this await is where
                                                    // control first returns to Execute. Every later step
                                                    // runs as a continuation.
                                                    string xml = await resultPOST.Content.ReadAsStringAsync();
                                                    Export.addLog("XML: "+xml);
                                                    // Both checks are needed to pass: only status 200
                                                    // counts as success. For example, 201 Created passes
                                                    // IsSuccessStatusCode but is logged as an upload
                                                    // error.
                                                    if (resultPOST.IsSuccessStatusCode && resultPOST.StatusCode.ToString()== "OK"){
                                                        Export.addLog("Post View3D file: " + Path.GetFileName(dir + "\\IFC\\" + modelName + Export.fileType) + " Status: " + resultPOST.StatusCode.ToString());
                                                        progress.upd(Export.DtoD(timeStart), "Файл View3D отправлен", "Файл View3D отправлен");
                                                        progress.updStat(3);
                                                    }
                                                    else{
                                                        Export.addLog("Error View3D post file "+ Path.GetFileName(dir + "\\IFC\\" + modelName + Export.fileType) + " Status:" + resultPOST.StatusCode.ToString());
                                                        progress.upd(Export.DtoD(timeStart), "Ошибка передачи View3D файла", "Ошибка передачи View3D файла");
                                                    }
                                                }
                                                catch (Exception e){
                                                    Export.addLog("Exports step2 error: " + e.Message);
                                                    progress.upd(Export.DtoD(timeStart), "Ошибка передачи View3D файла"+ e.Message, "Ошибка передачи View3D файла"+ e.Message);
                                                }
                                            }
                                            else{
                                                progress.upd(Export.DtoD(timeStart), "Без передачи View3D файла", "Без передачи View3D файла");
                                            }
                                            // The file is deleted whether the upload succeeded,
                                            // failed or was switched off, so no local IFC copy is
                                            // kept.
                                            File.Delete(dir+"\\IFC\\"+ modelName+ Export.fileType);
                                        }
                                    }
                                }
                            }
                            else{
                                // The whole-model path uses Export.doc and applies the dialog's
                                // values for the two options that the per-view path forces to
                                // true.
                                using (Transaction transaction3 = new Transaction(Export.doc)){
                                    transaction3.Start(Export.doc.PathName);
                                    try{
                                        Export.options.AddOption("UseActiveViewGeometry", Export.ifcUseActiveViewGeometry.ToString());
                                        Export.options.AddOption("IncludeSiteElevation", Export.ifcIncludeSiteElevation.ToString());
                                        // The file name is baseName plus the chosen extension, for
                                        // example P1_M1.ifc.
                                        export = Export.doc.Export(dir + "\\IFC", baseName + Export.fileType, Export.options);
                                        if (export){
                                            transaction3.RollBack();
                                            Export.addLog("Exports create file " + dir + "\\IFC\\" + baseName + Export.fileType + " : " + export);
                                            progress.upd(Export.DtoD(timeStart), "Файл экспорта создан", "Создан файл " + dir + "\\IFC\\" + baseName + Export.fileType);
                                            progress.updStat(1);
                                            Export.ifcFile = true;
                                        }
                                        else{
                                            Export.addLog("Exports error");
                                            transaction3.RollBack();
                                            progress.upd(Export.DtoD(timeStart), "Файл экспорта не создан", "Файл экспорта не создан");
                                            progress.updStat(2);
                                        }
                                    }
                                    catch (Exception e){
                                        Export.addLog("Exports error: " + dir + "\\IFC :" + e.Message);
                                        transaction3.RollBack();
                                        progress.upd(Export.DtoD(timeStart), "Файл экспорта не создан: " + e.Message, "Файл экспорта не создан: " + e.Message);
                                        progress.updStat(2);
                                    }
                                }
                                // Cancelling here leaves the whole-model file on disk.
                                if(Export.canselExport){return;}
                                if (Export.ifcFile){
                                    if (upload != "NO"){
                                        progress.upd(Export.DtoD(timeStart), "Отправка на сайт", "Отправка на сайт файла "+ dir + "\\IFC\\" + baseName + Export.fileType);
                                        try{
                                            string path1 = iniFile.Read("Uri", "Export");
                                            // The whole-model file goes to the selected model
                                            // itself, not to a sub-model.
                                            path1 = path1.Replace("{modeluuid}", Export.modelUuid);
                                            var formData = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture));
                                            using FileStream fileStream = new FileStream(dir + "\\IFC\\" + baseName + Export.fileType, FileMode.Open);
                                            formData.Add(new StreamContent(fileStream), "file", Path.GetFileName(dir + "\\IFC\\" + baseName + Export.fileType));
                                            HttpResponseMessage resultPOST = PackSelmemex.Post(path1, formData);
                                            string xml = await resultPOST.Content.ReadAsStringAsync();
                                            Export.addLog("XML: "+xml);
                                            if (resultPOST.IsSuccessStatusCode && resultPOST.StatusCode.ToString()== "OK"){
                                                Export.addLog("Post file: " + Path.GetFileName(dir + "\\IFC\\" + baseName + Export.fileType) + " Status: " + resultPOST.StatusCode.ToString());
                                                progress.upd(Export.DtoD(timeStart), "Файл отправлен", "Файл отправлен");
                                                progress.updStat(3);
                                            }
                                            else{
                                                Export.addLog("Error post file "+ Path.GetFileName(dir + "\\IFC\\" + baseName + Export.fileType) + " Status:" + resultPOST.StatusCode.ToString());
                                                progress.upd(Export.DtoD(timeStart), "Ошибка передачи файла", "Ошибка передачи файла");
                                            }
                                        }
                                        catch (Exception e){
                                            Export.addLog("Exports step2 error: " + e.Message);
                                            progress.upd(Export.DtoD(timeStart), "Ошибка передачи файла"+ e.Message, "Ошибка передачи файла"+ e.Message);
                                        }
                                    }
                                    else{
                                        progress.upd(Export.DtoD(timeStart), "Без передачи файла", "Без передачи файла");
                                    }
                                    // As in the per-view path, the local file is deleted after any
                                    // upload outcome.
                                    File.Delete(dir+"\\IFC\\"+ baseName+ Export.fileType);
                                }
                            }
                            Export.addLog("Create PDF: "+ Export.pdf_files.ToString());
                            // As in a batch, PDFs are made only after 2021, where Document.Export takes
                            // PDFExportOptions.
                            if(Export.pdf_files && Export.versionRevit > 2021){
                                // Only DrawingSheet is set, so the filter below keeps sheets
                                // alone; setting another flag adds views of that type.
                                InputParams inputParams = new InputParams{DrawingSheet = true, ThreeD = false, Detail = false, Elevation = false, FloorPlan = false, Section = false, Rendering = false };
                                if(Export.canselExport){return;}
                                // Cleared before the PDF step, so the upload below runs only after
                                // a successful PDF export in this run.
                                Export.pdfFile = false;
                                progress.upd(Export.DtoD(timeStart), "Экспорт rvt -> pdf", "Экспорт rvt -> pdf ");
                                // As with IFC, this transaction is rolled back on every path,
                                // whether or not the export succeeds.
                                using (Transaction transaction2 = new Transaction(Export.doc)){
                                    transaction2.Start("Export PDF");
                                    // Templates and views that cannot be printed are dropped
                                    // before the view-type test.
                                    List<View> list = new FilteredElementCollector(Export.doc).OfClass(typeof(View)).Cast<View>()
                                        .Where(vw => !vw.IsTemplate && vw.CanBePrinted && ((inputParams.DrawingSheet && vw.ViewType == ViewType.DrawingSheet) || (inputParams.ThreeD && vw.ViewType == ViewType.ThreeD) || (inputParams.Detail && vw.ViewType == ViewType.Detail) || (inputParams.Elevation && vw.ViewType == ViewType.Elevation) || (inputParams.FloorPlan && vw.ViewType == ViewType.FloorPlan) || (inputParams.Rendering && vw.ViewType == ViewType.Rendering) || (inputParams.Section && vw.ViewType == ViewType.Section)))
                                        .ToList<View>();
                                    IList<ElementId> elements = new List<ElementId>();
                                    for (int i = 0; i < list.Count; i++) {
                                        Export.addLog(list[i].Name + ", view type is: " + list[i].ViewType.ToString());
                                        elements.Add(list[i].Id);
                                    }
                                    // With no printable sheets, nothing is exported and pdfFile
                                    // stays false, so no upload or delete follows.
                                    if (0 < list.Count) {
                                        PDFExportOptions pdfExportOptions = new PDFExportOptions();
                                        // Combine puts all sheets into one file. The upload and
                                        // delete below expect that file at dir\PDF\ plus this name
                                        // plus ".pdf", for example dir\PDF\P1_M1.pdf.
                                        pdfExportOptions.FileName = Export.projectName + "_" + Export.modelName;
                                        pdfExportOptions.Combine = true;
                                        pdfExportOptions.PaperOrientation = PageOrientationType.Auto;
                                        pdfExportOptions.PaperPlacement = PaperPlacementType.Center;
                                        string exportFolderPath = dir + "\\PDF";
                                        try{
                                            // The return value alone decides success; an exception
                                            // is logged and rolled back the same way as a false
                                            // result.
                                            bool exported = Export.doc.Export(exportFolderPath, elements, pdfExportOptions);
                                            if (exported){
                                                transaction2.RollBack();
                                                Export.addLog("Exports create file " + exportFolderPath + "\\" + Export.projectName + "_" + Export.modelName + ".pdf : " + exported);
                                                Export.pdfFile = true;
                                                progress.upd(Export.DtoD(timeStart), "Файл экспорта pdf создан", "Создан файл " + exportFolderPath + "\\" + Export.projectName + "_" + Export.modelName+".pdf" );
                                                progress.updStat(4);
                                            }
                                            else{
                                                Export.addLog("Exports pdf error");
                                                transaction2.RollBack();
                                                progress.upd(Export.DtoD(timeStart), "Файл экспорта pdf не создан", "Файл экспорта pdf не создан");
                                            }
                                        }
                                        catch (Exception e){
                                            Export.addLog("Exports pdf error: " + e.Message);
                                            transaction2.RollBack();
                                            progress.upd(Export.DtoD(timeStart), "Файл экспорта pdf не создан: " + e.Message, "Файл экспорта pdf не создан: "+ e.Message);
                                        }
                                    }
                                    else{
                                        Export.addLog("No pdf cteate: " + list.Count + " / " + elements.Count);
                                        transaction2.RollBack();
                                        progress.upd(Export.DtoD(timeStart), "Файл экспорта pdf не создан: нет данных", "Файл экспорта pdf не создан: нет данных");
                                    }
                                }
                                
                                if(Export.canselExport){return;}
                                Export.addLog("Upload pdf: "+ Export.pdfFile + " "+ upload);
                                if (Export.pdfFile){
                                    if (upload != "NO"){
                                        // The PDF URI template is filled with the selected model's
                                        // uuid even after a per-view IFC export, so the PDF always
                                        // goes to the parent model.
                                        string path1 = iniFile.Read("Uri_Pdf", "Export");
                                        path1 = path1.Replace("{modeluuid}", Export.modelUuid);
                                        Export.addLog("Send file "+ dir + "\\PDF\\" + Export.projectName + "_" + Export.modelName+".pdf");
                                        progress.upd(Export.DtoD(timeStart), "Отправка на сайт", "Отправка на сайт файла "+ dir + "\\PDF\\" + Export.projectName + "_" + Export.modelName+".pdf");
                                        try{
                                            var formData = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture));
                                            using FileStream fileStream = new FileStream(dir + "\\PDF\\" + Export.projectName + "_" + Export.modelName+".pdf", FileMode.Open);
                                            formData.Add(new StreamContent(fileStream), "file", Path.GetFileName(dir + "\\PDF\\" + Export.projectName + "_" + Export.modelName+".pdf"));
                                            HttpResponseMessage resultPOST = PackSelmemex.Post(path1, formData);
                                            string xml = await resultPOST.Content.ReadAsStringAsync();
                                            Export.addLog("XML: "+xml);
                                            if (resultPOST.IsSuccessStatusCode && resultPOST.StatusCode.ToString()== "OK"){
                                                Export.addLog("Post file: " + Path.GetFileName(dir + "\\PDF\\" + Export.projectName + "_" + Export.modelName+".pdf") + " Status: " + resultPOST.StatusCode.ToString());
                                                progress.upd(Export.DtoD(timeStart), "Файл отправлен", "Файл отправлен");
                                                // After a successful PDF upload, the button is
                                                // relabelled and redrawn at once, before the closing
                                                // lines relabel it again.
                                                progress.button1.Text = "Закрыть";
                                                progress.updStat(5);
                                                progress.button1.Update();
                                            }
                                            else{
                                                Export.addLog("Error post file "+ Path.GetFileName(dir + "\\PDF\\" + Export.projectName + "_" + Export.modelName+".pdf") + " Status:" + resultPOST.StatusCode.ToString());
                                                progress.upd(Export.DtoD(timeStart), "Ошибка передачи файла", "Ошибка передачи файла");
                                            }
                                        }
                                        catch (Exception e){
                                                Export.addLog("Exports step3 error: " + e.Message);
                                                progress.upd(Export.DtoD(timeStart), "Ошибка передачи файла"+ e.Message, "Ошибка передачи файла"+ e.Message);
                                        }
                                    }
                                    else{
                                        progress.upd(Export.DtoD(timeStart), "Без передачи файла", "Без передачи файла");
                                    }
                                    // The local PDF is deleted after any upload outcome, including
                                    // when uploads are switched off.
                                    File.Delete(dir+"\\PDF\\" + Export.projectName + "_" + Export.modelName+".pdf");
                                }
                                else{
                                    Export.addLog("No send file pdf");
                                }
                            }
                        }
                    }
                }
            }
            else{
                // Reached when no project is set. The progress window was never shown on this
                // path, so the status update goes to a hidden window.
                Export.addLog("Error export file project: "+Export.projectName+" model: "+ Export.modelName+" uuid: "+Export.modelUuid);
                progress.upd(Export.DtoD(timeStart), "Ошибка экспорта проекта", "Ошибка экспорта проекта: "+Export.projectName+" модель: "+ Export.modelName+" ууид: "+Export.modelUuid);
            }
            // Runs on every path that does not return early, including a missing file type and the
            // no-project branch, so the button offers to close the window.
            progress.button1.Text = "Закрыть";
            progress.button1.Update();
        }    
    }
}
