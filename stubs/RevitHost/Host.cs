// Stand-in for Revit's own program (a CAD host that cannot run here): reads an add-in manifest,
// starts its application class, opens a model as the active document and shows one window whose
// buttons are the ribbon's push buttons. A click runs the button's command on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public class Host : Form
    {
        private readonly Dictionary<Button, PushButton> buttons = new Dictionary<Button, PushButton>();
        private readonly ToolTip tips = new ToolTip();

        public UIControlledApplication Ribbon { get; } = new UIControlledApplication();
        public UIApplication Application { get; } = new UIApplication();

        public Host(string manifest, string model)
        {
            Text = "Revit (stand-in)";
            XElement addIn = XDocument.Load(manifest).Root.Element("AddIn");
            string assembly = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), addIn.Element("Assembly").Value);
            IExternalApplication application = (IExternalApplication)Assembly.LoadFrom(assembly).CreateInstance(addIn.Element("FullClassName").Value);
            application.OnStartup(Ribbon);
            if (model != null)
            {
                Application.OpenAndActivateDocument(model);
            }

            FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            foreach (PushButton item in Ribbon.Panels.SelectMany(p => p.Items))
            {
                Button button = new Button { Text = item.ItemText, AutoSize = true };
                button.Click += (s, e) => Press(item.ItemText);
                buttons[button] = item;
                flow.Controls.Add(button);
            }
            Controls.Add(flow);
            Timer timer = new Timer { Interval = 200, Enabled = true };
            timer.Tick += (s, e) => Sync();
            Sync();
        }

        private void Sync()
        {
            foreach (KeyValuePair<Button, PushButton> pair in buttons)
            {
                pair.Key.Enabled = pair.Value.Enabled;
                tips.SetToolTip(pair.Key, pair.Value.ToolTip);
            }
        }

        public PushButton Find(string text) => buttons.Values.First(b => b.ItemText == text);

        // Creates the command class named in the button's data and calls Execute, as Revit does.
        public Result Press(string text)
        {
            PushButton button = Find(text);
            if (!button.Enabled)
            {
                return Result.Failed;
            }
            IExternalCommand command = (IExternalCommand)Assembly.LoadFrom(button.Data.AssemblyName).CreateInstance(button.Data.ClassName);
            string message = "";
            return command.Execute(new ExternalCommandData { Application = Application }, ref message, new ElementSet());
        }

        [STAThread]
        public static void Main(string[] args)
        {
            System.Windows.Forms.Application.Run(new Host(args[0], args.Length > 1 ? args[1] : null));
        }
    }
}
