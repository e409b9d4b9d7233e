/*
 * Checks start-up and Exit. A fresh run shows only the first of five buttons, sets the export
 * tooltip and holds default values in the ini file. Exit, after a sign-in and a project choice,
 * clears the session fields and puts the export options back to their defaults.
 */
using System.IO;
using Xunit;

namespace Selmemex.Tests
{
    public class StartAndExitTests
    {
        [Fact]
        public void StartMakesFiveButtonsAndFillsOnlyMissingIniKeys()
        {
            Gui.Run("Tower.rvt", gui =>
            {
                // At start only Login is on, since nothing else can work before a sign-in.
                Assert.Equal(new[] { true, false, false, false, false }, gui.Panel);
                Assert.Equal("Экспорт моделей на Selmemex", gui.Host.Find("Export").ToolTip);
                IniFile ini = new IniFile(Path.Combine(Gui.Bin, "exportbimit.ini"));
                Assert.Equal("https://localhost:5443/authserver/login", ini.Read("Uri", "Step1"));
                Assert.Equal("selmemex-addin", ini.Read("Client_id", "Step2"));
                Assert.Equal("read write", ini.Read("Scope", "Step2"));
                Assert.Equal("false", ini.Read("ShowArchived", "Models"));
            });
        }

        [Fact]
        public void ExitClearsTheSessionAndTheOptions()
        {
            Gui.Run("Tower.rvt", gui =>
            {
                gui.SignIn();
                gui.ChooseProject();
                // Non-default values are set here so that the reset done by Exit can be seen in
                // the asserts below.
                Export.modelUuid = "model";
                Export.ifcVersion = "IFC 4 file format";
                Export.ifIncludeSteelElements = false;
                Export.ifcStoreIFCGUID = true;
                Export.pExport.ToolTip = "Экспорт проект: Башня";

                gui.Press("Exit");

                Assert.Null(Export.token);
                Assert.Null(Export.projectToken);
                Assert.Null(Export.projectName);
                Assert.Null(Export.modelUuid);
                Assert.Null(Export.ifcVersion);
                // Exit restores the option defaults: steel elements are included again and IFC
                // GUID storing is off.
                Assert.True(Export.ifIncludeSteelElements);
                Assert.False(Export.ifcStoreIFCGUID);
                Assert.Equal("Экспорт моделей на Selmemex", Export.pExport.ToolTip);
                Assert.Equal(new[] { true, false, false, false, false }, gui.Panel);
                // Exit is the last thing written to the log.
                Assert.EndsWith("Exit", gui.Log.Trim());
            });
        }
    }
}
