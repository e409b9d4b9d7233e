using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace Selmemex
{
    public static class Export
    {
        private static readonly object logLock = new object();

        public static PushButton pLogin, pProject, pExport, pPack, pExit;
        public static UIApplication app;
        public static Document doc;
        public static int versionRevit;

        public static string username, password, token, tokenBase;
        public static JArray listProjects, listModels;
        public static string projectName, projectUuid, projectToken;
        public static string modelName, modelUuid, subModelUuid, addModellUuid;

        public static IFCExportOptions options;
        public static string fileType;
        public static bool ifcFile, pdfFile, canselExport, check3D;
        public static string string3D;
        public static List<View3D> views = new List<View3D>();
        public static List<string> files = new List<string>();
        public static List<string> files_pdf = new List<string>();
        public static string path_batch_files;
        public static bool link_files, pdf_files;

        public static string ifcVersion, ifcFileType, ifcSpaceBoundaryLevel, ifcProjectSite;
        public static int ifcDetailLevel, ifcCoordinateBase;
        public static bool ifWallAndColumnSplitting, ifIncludeSteelElements = true, ifcExport2DElements, ifExportVisibleElementsInView,
            ifExportRoomsInView, ifcExportInternalRevitPropertySets, ifcExportIFCCommonPropertySets, ifExportBaseQuantities,
            ifcExportMaterialPsets, ifcExportSchedulesAsPsets, ifcExportSpecificSchedules, ifcExportPartsAsBuildingElements,
            ifcExportSolidModelRep, ifcUseActiveViewGeometry, ifcUseFamilyAndTypeNameForReference, ifcUse2DRoomBoundaryForVolume,
            ifcIncludeSiteElevation, ifcStoreIFCGUID, ifcExportBoundingBox, ifcUseOnlyTriangulation, ifcUseTypeNameOnlyForIfcType,
            ifcUseVisibleRevitNameAsEntityName;

        public static void addLog(string text)
        {
            lock (logLock)
            {
                File.AppendAllText(GetDLLFolder() + "/exportbimit.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
        }

        public static string GetDLLFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static string DtoD(DateTime start)
        {
            return (DateTime.Now - start).ToString(@"hh\:mm\:ss");
        }

        public static void updatePanel(bool login, bool project, bool export)
        {
            pLogin.Enabled = login;
            pProject.Enabled = project;
            pExit.Enabled = project;
            pExport.Enabled = export;
            pPack.Enabled = export;
        }
    }
}
