using System.Reflection;
using Autodesk.Revit.UI;

namespace Selmemex
{
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            Login.Ini();
            RibbonPanel panel = application.CreateRibbonPanel("Selmemex");
            string path = Assembly.GetExecutingAssembly().Location;
            Export.pLogin = (PushButton)panel.AddItem(new PushButtonData("Login", "Login", path, "Selmemex.Login"));
            Export.pProject = (PushButton)panel.AddItem(new PushButtonData("Project", "Project", path, "Selmemex.ChoosProject"));
            Export.pExport = (PushButton)panel.AddItem(new PushButtonData("Export", "Export", path, "Selmemex.ExportSelmemex"));
            Export.pExport.ToolTip = "Экспорт моделей на Selmemex";
            Export.pPack = (PushButton)panel.AddItem(new PushButtonData("Pack", "Pack", path, "Selmemex.PackSelmemex"));
            Export.pExit = (PushButton)panel.AddItem(new PushButtonData("Exit", "Exit", path, "Selmemex.ExitSelmemex"));
            Export.updatePanel(true, false, false);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
