// Stand-in for Revit's API (Revit is a CAD host program that cannot run here): only the members
// the add-in calls. A model is a plain text .rvt file, one item a line: "View3D: <name>",
// "Sheet: <name>", "Link: <path of another .rvt>". Exports write placeholder files that name what
// was asked for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// VersionNumber can be set here, while in Revit it is read-only; the tests set it to
        /// change the version the add-in sees.
        /// </summary>
        public string VersionNumber { get; set; } = "2024";

        /// <summary>
        /// The open options are ignored, so DetachFromCentralOption has no effect here, unlike
        /// Revit, which honours it when opening a workshared model.
        /// </summary>
        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            return new Document(ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath));
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema { }
}

namespace Autodesk.Revit.DB
{
    public enum ViewType { FloorPlan, Elevation, ThreeD, DrawingSheet, Section, Detail, Rendering }
    public enum BuiltInParameter { VIEW_DETAIL_LEVEL, MODEL_GRAPHICS_STYLE }
    public enum ExternalFileReferenceType { RevitLink, CADLink, DWFMarkup }
    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets }
    public enum IFCVersion { IFC2x3, IFCCOBIE, IFC2x3CV2, IFC2x3FM, IFC2x3BFM, IFC4, IFC4RV, IFC4DTV }
    public enum PageOrientationType { Auto, Landscape, Portrait }
    public enum PaperPlacementType { Center, LowerLeft, Margins }

    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public int IntegerValue { get; }
    }

    public class ElementSet { }

    public class Element
    {
        public ElementId Id { get; internal set; }
        public string Name { get; internal set; }
        public Document Document { get; internal set; }
    }

    public class Parameter
    {
        public int Value { get; private set; }

        /// <summary>
        /// Set stores any value and always reports success, unlike Revit, which refuses a read-only
        /// parameter.
        /// </summary>
        public bool Set(int value)
        {
            Value = value;
            return true;
        }
    }

    public class View : Element
    {
        private readonly Dictionary<BuiltInParameter, Parameter> parameters = new Dictionary<BuiltInParameter, Parameter>();
        public ViewType ViewType { get; internal set; }
        /// <summary>
        /// IsTemplate is always false and CanBePrinted always true here, whereas Revit reports each
        /// view's own state.
        /// </summary>
        public bool IsTemplate => false;
        public bool CanBePrinted => true;

        public Parameter get_Parameter(BuiltInParameter parameter)
        {
            if (!parameters.ContainsKey(parameter))
            {
                parameters[parameter] = new Parameter();
            }
            return parameters[parameter];
        }
    }

    public class View3D : View { }

    public class Document
    {
        internal readonly List<Element> Elements = new List<Element>();
        internal readonly List<string> Links = new List<string>();

        // Reads the model file; a missing or unreadable file throws, as Revit does.
        internal Document(string path)
        {
            PathName = Path.GetFullPath(path);
            foreach (string line in File.ReadAllLines(PathName))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string kind = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (kind == "Link")
                {
                    Links.Add(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(PathName), value)));
                }
                else if (kind == "View3D" || kind == "Sheet")
                {
                    View view = kind == "View3D" ? new View3D { ViewType = ViewType.ThreeD } : new View { ViewType = ViewType.DrawingSheet };
                    view.Id = new ElementId(Elements.Count + 1);
                    view.Name = value;
                    view.Document = this;
                    Elements.Add(view);
                }
            }
        }

        public string PathName { get; }
        public string Title => Path.GetFileNameWithoutExtension(PathName);

        private string NameOf(ElementId id)
        {
            return Elements.FirstOrDefault(e => e.Id.IntegerValue == id.IntegerValue)?.Name;
        }

        public bool Export(string folder, string name, IFCExportOptions options)
        {
            string filter = (options.FilterViewId ?? ElementId.InvalidElementId).IntegerValue < 0 ? "" : "View: " + NameOf(options.FilterViewId) + "\n";
            File.WriteAllText(Path.Combine(folder, name), "IFC placeholder\nModel: " + Title + "\n" + filter + options.Describe());
            return true;
        }

        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            File.WriteAllText(Path.Combine(folder, options.FileName + ".pdf"), "PDF placeholder\nModel: " + Title + "\nSheets: "
                + string.Join(", ", viewIds.Select(NameOf)) + "\nOrientation: " + options.PaperOrientation + "\nPlacement: " + options.PaperPlacement + "\n");
            return true;
        }

        // Nothing is held open for a model here.
        public bool Close(bool saveModified) => true;
    }

    /// <summary>
    /// Start, Commit and RollBack do nothing here, unlike Revit, where a document can only be
    /// changed inside a started transaction and RollBack undoes the changes.
    /// </summary>
    public class Transaction : IDisposable
    {
        public Transaction(Document document) { }
        public void Start(string name) { }
        public void Commit() { }
        public void RollBack() { }
        public void Dispose() { }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document) { elements = document.Elements; }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ModelPath
    {
        internal ModelPath(string path) { UserVisiblePath = path; }
        internal string UserVisiblePath { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.UserVisiblePath;
    }

    public class ExternalFileReference
    {
        private readonly string path;
        internal ExternalFileReference(string path) { this.path = path; }
        /// <summary>
        /// Every reference reports itself as a Revit link here, whereas Revit gives the reference's
        /// real type, such as a CAD link.
        /// </summary>
        public ExternalFileReferenceType ExternalFileReferenceType => ExternalFileReferenceType.RevitLink;
        public ModelPath GetAbsolutePath() => new ModelPath(path);
    }

    public class TransmissionData
    {
        private readonly List<string> links;
        private TransmissionData(List<string> links) { this.links = links; }

        public static TransmissionData ReadTransmissionData(ModelPath path)
        {
            return new TransmissionData(new Document(path.UserVisiblePath).Links);
        }

        public ICollection<ElementId> GetAllExternalFileReferenceIds()
        {
            // The ids are just the indexes 0 to n-1 of the links read from the model file, not ids
            // of elements in the model as in Revit.
            return Enumerable.Range(0, links.Count).Select(i => new ElementId(i)).ToList();
        }

        public ExternalFileReference GetLastSavedReferenceData(ElementId id) => new ExternalFileReference(links[id.IntegerValue]);
    }

    public class OpenOptions
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
    }

    public class IFCExportOptions
    {
        private readonly SortedDictionary<string, string> added = new SortedDictionary<string, string>();
        public IFCVersion FileVersion { get; set; }
        public uint SpaceBoundaryLevel { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public bool ExportBaseQuantities { get; set; }
        public ElementId FilterViewId { get; set; }

        public void AddOption(string name, string value) { added[name] = value; }

        internal string Describe()
        {
            return "FileVersion: " + FileVersion + "\nSpaceBoundaryLevel: " + SpaceBoundaryLevel + "\nWallAndColumnSplitting: " + WallAndColumnSplitting
                + "\nExportBaseQuantities: " + ExportBaseQuantities + "\n" + string.Concat(added.Select(o => o.Key + ": " + o.Value + "\n"));
        }
    }

    public class PDFExportOptions
    {
        public string FileName { get; set; }
        public bool Combine { get; set; }
        public PageOrientationType PaperOrientation { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIDocument
    {
        private Autodesk.Revit.DB.View activeView;
        internal UIDocument(Document document) { Document = document; }
        public Document Document { get; }

        // As in Revit, only a view of this document can be made active.
        public Autodesk.Revit.DB.View ActiveView
        {
            get => activeView;
            set => activeView = value.Document == Document ? value : throw new ArgumentException("The view does not belong to this document.");
        }
    }

    public class UIApplication
    {
        public ApplicationServices.Application Application { get; } = new ApplicationServices.Application();
        public UIDocument ActiveUIDocument { get; private set; }

        /// <summary>
        /// Opening replaces the single active document here; Revit keeps earlier documents open as
        /// well.
        /// </summary>
        public UIDocument OpenAndActivateDocument(string path)
        {
            ActiveUIDocument = new UIDocument(new Document(path));
            return ActiveUIDocument;
        }
    }

    public static class TaskDialog
    {
        // A plain message box: the title, the text and an OK button.
        public static void Show(string title, string text)
        {
            using (Form form = new Form { Text = title, Width = 360, Height = 160, StartPosition = FormStartPosition.CenterScreen })
            {
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                form.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill });
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                form.ShowDialog();
            }
        }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PushButton
    {
        internal PushButton(PushButtonData data) { Data = data; }
        public PushButtonData Data { get; }
        public string ItemText => Data.Text;
        public bool Enabled { get; set; } = true;
        public string ToolTip { get; set; }
    }

    public class RibbonPanel
    {
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<PushButton> Items { get; } = new List<PushButton>();

        public PushButton AddItem(PushButtonData data)
        {
            PushButton button = new PushButton(data);
            Items.Add(button);
            return button;
        }
    }

    public class UIControlledApplication
    {
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public RibbonPanel CreateRibbonPanel(string name)
        {
            Panels.Add(new RibbonPanel(name));
            return Panels.Last();
        }
    }
}
