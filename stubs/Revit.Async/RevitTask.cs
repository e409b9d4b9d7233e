// Stand-in for the Revit.Async library (not served by NuGet): keeps the application it is given.
using Autodesk.Revit.UI;

namespace Revit.Async
{
    public static class RevitTask
    {
        public static UIApplication Application { get; private set; }

        public static void Initialize(UIApplication application)
        {
            Application = application;
        }
    }
}
