// Stand-in for AutoCAD's .NET API (AutoCAD can't be had here): the application, its documents, the
// editor that reads typed input from the command line, the palette set and the ribbon.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using AcadStandIn;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name => Database.Filename;

        /// <summary>Queues the text as typed input: a space or line break is Enter, "\x1b" is Esc.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => CommandLine.Send(command);

        /// <summary>
        /// The returned lock guards nothing and its Dispose is empty, unlike AutoCAD, where
        /// LockDocument locks the document against other access until the lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler Idle;

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, OK = 5100, Error = -5001, Cancel = -5002, Keyword = -5005 }

    public class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) { Status = status; Value = value; }

        public PromptStatus Status { get; }
        public Point3d Value { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids) { _ids = ids; }

        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class Editor
    {
        private readonly Document _document;
        private ObjectId[] _impliedSelection = new ObjectId[0];

        internal Editor(Document document) { _document = document; }

        public void WriteMessage(string message) => CommandLine.Write(message);

        /// <summary>Reads the next typed line as "x,y" or "x,y,z"; an empty line or Esc cancels.</summary>
        public PromptPointResult GetPoint(string message)
        {
            WriteMessage(message);
            string[] parts = (CommandLine.ReadInput() ?? "").Split(',');
            var numbers = parts.Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? (double?)v : null).ToList();
            if ((parts.Length != 2 && parts.Length != 3) || numbers.Any(n => n == null))
                return new PromptPointResult(PromptStatus.Cancel, default(Point3d));
            return new PromptPointResult(PromptStatus.OK, new Point3d(numbers[0].Value, numbers[1].Value, parts.Length == 3 ? numbers[2].Value : 0));
        }

        /// <summary>
        /// The base point is ignored and the corner is read as one more typed point, unlike
        /// AutoCAD, which drags a rectangle from that base point.
        /// </summary>
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(message);

        /// <summary>Selects by a crossing window of two typed corners.</summary>
        public PromptSelectionResult GetSelection()
        {
            var first = GetPoint("\n选择对象: ");
            if (first.Status != PromptStatus.OK) return new PromptSelectionResult(first.Status, null);
            var second = GetCorner("\n指定对角点: ", first.Value);
            if (second.Status != PromptStatus.OK) return new PromptSelectionResult(second.Status, null);
            return SelectCrossingWindow(first.Value, second.Value);
        }

        /// <summary>The model-space entities whose extents meet the window.</summary>
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2)
        {
            var window = Extents3d.Of(new[] { pt1, pt2 }).Value;
            var ids = _document.Database.ModelSpaceRecord.Entities
                .Where(id => ((Entity)id.Object).Bounds is Extents3d bounds && bounds.Meets(window)).ToArray();
            return new PromptSelectionResult(ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error, new SelectionSet(ids));
        }

        /// <summary>
        /// The stored ids are read by nothing here, unlike AutoCAD, where they become the pickfirst
        /// selection.
        /// </summary>
        public void SetImpliedSelection(ObjectId[] selectedObjects) => _impliedSelection = selectedObjects;

        /// <summary>
        /// Does nothing, unlike AutoCAD, which regenerates the drawing display.
        /// </summary>
        public void Regen() { }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>A window that holds the palettes added to it.</summary>
    public class PaletteSet : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.TabControl _tabs = new System.Windows.Forms.TabControl { Dock = System.Windows.Forms.DockStyle.Fill };

        public PaletteSet(string name)
        {
            Text = name;
            Controls.Add(_tabs);
        }

        /// <summary>
        /// Returns nothing, unlike AutoCAD, where Add returns the new Palette.
        /// </summary>
        public void Add(string name, System.Windows.Forms.Control control)
        {
            var page = new System.Windows.Forms.TabPage(name);
            control.Dock = System.Windows.Forms.DockStyle.Fill;
            page.Controls.Add(control);
            _tabs.TabPages.Add(page);
        }
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard, Large }

    public static class ComponentManager
    {
        /// <summary>
        /// Always present here, unlike AutoCAD, where Ribbon can be null until the ribbon has been
        /// created.
        /// </summary>
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public bool IsActive { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public List<RibbonButton> Items { get; } = new List<RibbonButton>();
    }

    public class RibbonButton
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
        public ICommand CommandHandler { get; set; }
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }
}
