/*
 * A Revit command that ends the Selmemex session. It writes the export description back into the
 * button tooltip and wipes every session value kept in static fields of Export: the tokens, the
 * chosen project and model, and all IFC export options. It then refreshes the panel and logs
 * "Exit". It makes no changes to the Revit document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Selmemex
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, which is fine because only
    /// add-in state changes.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class ExitSelmemex : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Export.pExport.ToolTip = "Экспорт моделей на Selmemex";

            // Session and selection values go to null, so no earlier project or model carries into
            // a later session.
            Export.token = null;
            Export.tokenBase = null;
            Export.listProjects = null;
            Export.projectName = null;
            Export.projectUuid = null;
            Export.projectToken = null;
            Export.modelName = null;
            Export.modelUuid = null;
            Export.ifcVersion = null;
            Export.ifcFileType = null;
            Export.ifcFile = false;
            Export.ifcSpaceBoundaryLevel = null;
            Export.ifWallAndColumnSplitting = false;
            // This is the only option reset to true, so steel elements stay included by default
            // after exit.
            Export.ifIncludeSteelElements = true;
            Export.ifcExport2DElements = false;
            Export.ifExportVisibleElementsInView = false;
            Export.ifExportRoomsInView = false;
            Export.ifcExportInternalRevitPropertySets = false;
            Export.ifcExportIFCCommonPropertySets = false;
            Export.ifExportBaseQuantities = false;
            Export.ifcExportMaterialPsets = false;
            Export.ifcExportSchedulesAsPsets = false;
            Export.ifcExportSpecificSchedules = false;
            Export.ifcExportPartsAsBuildingElements = false;
            Export.ifcExportSolidModelRep = false;
            Export.ifcUseActiveViewGeometry = false;
            Export.ifcUseFamilyAndTypeNameForReference = false;
            Export.ifcUse2DRoomBoundaryForVolume = false;
            Export.ifcIncludeSiteElevation = false;
            Export.ifcStoreIFCGUID = false;
            Export.ifcExportBoundingBox = false;
            Export.ifcUseOnlyTriangulation = false;
            Export.ifcUseTypeNameOnlyForIfcType = false;
            Export.ifcUseVisibleRevitNameAsEntityName = false;

            // The panel is refreshed only after the whole reset, with fixed flags.
            Export.updatePanel(true, false, false);

            Export.addLog("Exit");

            // The command always reports success and leaves message and elements untouched.
            return Result.Succeeded;
        }
    }
}
