/*
 * Stand-in for SolidWorks' ModelDoc2 and its kinds PartDoc, AssemblyDoc and DrawingDoc: one open
 * stand-in model file in memory (its preferences, mass, custom properties, dimensions, selectable
 * entities and, for assemblies, components), its selection, and the document events SolidWorks
 * raises on each kind. API calls change state quietly; SldWorks' user actions raise the events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Model;

namespace SolidWorks.Interop.sldworks
{
    public delegate int DPartDocEvents_UserSelectionPostNotifyEventHandler();
    public delegate int DPartDocEvents_NewSelectionNotifyEventHandler();
    public delegate int DPartDocEvents_ClearSelectionsNotifyEventHandler();
    public delegate int DPartDocEvents_DestroyNotify2EventHandler(int DestroyType);
    public delegate int DPartDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DPartDocEvents_RegenPostNotify2EventHandler(object stopFeature);

    public delegate int DAssemblyDocEvents_UserSelectionPostNotifyEventHandler();
    public delegate int DAssemblyDocEvents_NewSelectionNotifyEventHandler();
    public delegate int DAssemblyDocEvents_ClearSelectionsNotifyEventHandler();
    public delegate int DAssemblyDocEvents_DestroyNotify2EventHandler(int DestroyType);
    public delegate int DAssemblyDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DAssemblyDocEvents_RegenPostNotify2EventHandler(object stopFeature);

    public delegate int DDrawingDocEvents_UserSelectionPostNotifyEventHandler();
    public delegate int DDrawingDocEvents_NewSelectionNotifyEventHandler();
    public delegate int DDrawingDocEvents_ClearSelectionsNotifyEventHandler();
    public delegate int DDrawingDocEvents_DestroyNotify2EventHandler(int DestroyType);
    public delegate int DDrawingDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DDrawingDocEvents_RegenPostNotifyEventHandler();

    public class ModelDoc2
    {
        private readonly string mPath;
        private readonly ModelDocExtension mExtension;
        private readonly SelectionMgr mSelection;
        private readonly ModelView mView = new ModelView();

        internal readonly SldWorks App;
        internal readonly Dictionary<int, int> Prefs = new Dictionary<int, int>
        {
            { (int)swUserPreferenceIntegerValue_e.swUnitsLinear, (int)swLengthUnit_e.swMM },
            { (int)swUserPreferenceIntegerValue_e.swUnitsLinearDecimalPlaces, 2 },
            { (int)swUserPreferenceIntegerValue_e.swUnitsAngular, (int)swAngleUnit_e.swDEGREES },
            { (int)swUserPreferenceIntegerValue_e.swUnitsAngularDecimalPlaces, 2 },
            { (int)swUserPreferenceIntegerValue_e.swDetailingLinearDimPrecision, 2 },
            { (int)swUserPreferenceIntegerValue_e.swUnitsMassPropMass, (int)swUnitsMassPropMass_e.swUnitsMassPropMass_Grams },
        };
        /// <summary>Mass (kg), volume (m3) and surface area (m2); null when the file has no mass line.</summary>
        internal double[] Mass;
        internal readonly CustomPropertyManager Properties;
        internal readonly List<DisplayDimension> Dimensions = new List<DisplayDimension>();
        internal readonly List<Entity> Entities = new List<Entity>();
        internal readonly List<Component2> Components = new List<Component2>();
        internal bool IsClosed;

        internal ModelDoc2(SldWorks app, string path)
        {
            App = app;
            mPath = path;
            mExtension = new ModelDocExtension(this);
            mSelection = new SelectionMgr();
            Properties = new CustomPropertyManager(this);
        }

        internal static ModelDoc2 Create(SldWorks app, string path, swDocumentTypes_e type)
        {
            switch (type)
            {
                case swDocumentTypes_e.swDocPART: return new PartDoc(app, path);
                case swDocumentTypes_e.swDocASSEMBLY: return new AssemblyDoc(app, path);
                default: return new DrawingDoc(app, path);
            }
        }

        /// <summary>swDocumentTypes_e: 1 part, 2 assembly, 3 drawing.</summary>
        public new int GetType() { return (int)ModelFile.TypeOf(mPath); }

        public string GetPathName() { return mPath; }

        /// <summary>The file name with its extension, as SolidWorks shows it.</summary>
        public string GetTitle() { return Path.GetFileName(mPath); }

        public ModelDocExtension Extension { get { return mExtension; } }

        public object SelectionManager { get { return mSelection; } }

        public SelectionMgr ISelectionManager { get { return mSelection; } }

        /// <summary>A shown document has a view; a hidden one has none.</summary>
        public ModelView IActiveView { get { return Visible ? mView : null; } }

        public bool Visible { get; set; }

        /// <summary>The Dimension of that name (short, as D1@Sketch1, or full, as D1@Sketch1@Bracket.Part), else null.</summary>
        public object Parameter(string Name)
        {
            DisplayDimension dd = FindDimension(Name);
            return dd == null ? null : dd.Dimension;
        }

        public void ClearSelection2(bool All) { mSelection.Clear(); }

        /// <summary>Writes a placeholder bitmap of that size: the view's background with a frame.</summary>
        public bool SaveBMP(string FileNameIn, int widthIn, int heightIn)
        {
            if (string.IsNullOrEmpty(FileNameIn) || widthIn <= 0 || heightIn <= 0) return false;
            try
            {
                using (var bmp = new Bitmap(widthIn, heightIn))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // Unlike SolidWorks' SaveBMP, which saves an image of the document's
                        // current view, this stub draws no model. It paints a fixed background and
                        // a rectangle inset by an eighth of each side, so an 800 by 600 file gets
                        // a 600 by 450 frame at (100, 75).
                        g.Clear(Color.FromArgb(214, 222, 232));
                        g.DrawRectangle(Pens.SteelBlue, widthIn / 8, heightIn / 8, widthIn * 3 / 4, heightIn * 3 / 4);
                    }
                    bmp.Save(FileNameIn, ImageFormat.Bmp);
                }
                return true;
            }
            catch { return false; }
        }

        // ---- stand-in internals ----

        /// <summary>".Part", ".Assembly" or ".Drawing": the kind suffix of a dimension's full name.</summary>
        internal static string KindSuffix(string path)
        {
            switch (ModelFile.TypeOf(path))
            {
                case swDocumentTypes_e.swDocASSEMBLY: return ".Assembly";
                case swDocumentTypes_e.swDocDRAWING: return ".Drawing";
                default: return ".Part";
            }
        }

        /// <summary>Fills the document from its model file once its components' models are open.</summary>
        internal void Build(ModelFile file)
        {
            foreach (var p in file.Prefs) Prefs[p.Key] = p.Value;
            Mass = file.Mass;
            foreach (var p in file.Props) Properties.Values.Add(new KeyValuePair<string, string>(p.Key, p.Value));
            foreach (ModelFile.ComponentLine c in file.Components)
                Components.Add(new Component2(c.Name, c.Path, App.FindOpen(c.Path)));
            foreach (ModelFile.DimLine d in file.Dims)
            {
                Component2 comp = d.Component == null ? null
                    : Components.First(c => c.Name2.Equals(d.Component, StringComparison.OrdinalIgnoreCase));
                // A component's dimension is its model's own, when that model is open and lists it.
                DisplayDimension home = comp != null && comp.Doc != null ? comp.Doc.FindDimension(d.Name) : null;
                Dimension dim = home != null ? home.Dimension
                    : new Dimension(d.Name + "@" + Path.GetFileNameWithoutExtension(comp != null ? comp.GetPathName() : mPath)
                                    + KindSuffix(comp != null ? comp.GetPathName() : mPath), d.Value, d.Angular);
                Dimensions.Add(new DisplayDimension(this, dim, comp, d.Precision));
            }
            foreach (ModelFile.EntityLine e in file.Entities)
                Entities.Add(new Entity(this, e.Id, e.Type, e.Values));
        }

        internal DisplayDimension FindDimension(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            DisplayDimension found = Dimensions.FirstOrDefault(d => d.Dimension.FullName.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? Dimensions.FirstOrDefault(d => d.Dimension.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Also as custom properties name it: D1@Sketch1@Bracket.SLDPRT (the document's title).
            string title = "@" + GetTitle();
            if (found == null && name.EndsWith(title, StringComparison.OrdinalIgnoreCase) && name.Length > title.Length)
                found = FindDimension(name.Substring(0, name.Length - title.Length));
            return found;
        }

        internal Entity FindEntity(string id)
        {
            return Entities.FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }

        internal int Pref(swUserPreferenceIntegerValue_e pref)
        {
            int v;
            return Prefs.TryGetValue((int)pref, out v) ? v : 0;
        }

        internal virtual void OnUserSelectionPost() { }
        internal virtual void OnNewSelection() { }
        internal virtual void OnClearSelections() { }
        internal virtual void OnDestroy(int destroyType) { }
        internal virtual void OnFileSave(string fileName) { }
        internal virtual void OnRegen() { }
    }

    public class PartDoc : ModelDoc2
    {
        internal PartDoc(SldWorks app, string path) : base(app, path) { }

        public event DPartDocEvents_UserSelectionPostNotifyEventHandler UserSelectionPostNotify;
        public event DPartDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
        public event DPartDocEvents_ClearSelectionsNotifyEventHandler ClearSelectionsNotify;
        public event DPartDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DPartDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        public event DPartDocEvents_RegenPostNotify2EventHandler RegenPostNotify2;

        internal override void OnUserSelectionPost() { SldWorks.Fire(UserSelectionPostNotify); }
        internal override void OnNewSelection() { SldWorks.Fire(NewSelectionNotify); }
        internal override void OnClearSelections() { SldWorks.Fire(ClearSelectionsNotify); }
        internal override void OnDestroy(int destroyType) { SldWorks.Fire(DestroyNotify2, destroyType); }
        internal override void OnFileSave(string fileName) { SldWorks.Fire(FileSaveNotify, fileName); }
        internal override void OnRegen() { SldWorks.Fire(RegenPostNotify2, (object)null); }
    }

    public class AssemblyDoc : ModelDoc2
    {
        internal AssemblyDoc(SldWorks app, string path) : base(app, path) { }

        public event DAssemblyDocEvents_UserSelectionPostNotifyEventHandler UserSelectionPostNotify;
        public event DAssemblyDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
        public event DAssemblyDocEvents_ClearSelectionsNotifyEventHandler ClearSelectionsNotify;
        public event DAssemblyDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DAssemblyDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        public event DAssemblyDocEvents_RegenPostNotify2EventHandler RegenPostNotify2;

        internal override void OnUserSelectionPost() { SldWorks.Fire(UserSelectionPostNotify); }
        internal override void OnNewSelection() { SldWorks.Fire(NewSelectionNotify); }
        internal override void OnClearSelections() { SldWorks.Fire(ClearSelectionsNotify); }
        internal override void OnDestroy(int destroyType) { SldWorks.Fire(DestroyNotify2, destroyType); }
        internal override void OnFileSave(string fileName) { SldWorks.Fire(FileSaveNotify, fileName); }
        internal override void OnRegen() { SldWorks.Fire(RegenPostNotify2, (object)null); }
    }

    public class DrawingDoc : ModelDoc2
    {
        internal DrawingDoc(SldWorks app, string path) : base(app, path) { }

        public event DDrawingDocEvents_UserSelectionPostNotifyEventHandler UserSelectionPostNotify;
        public event DDrawingDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
        public event DDrawingDocEvents_ClearSelectionsNotifyEventHandler ClearSelectionsNotify;
        public event DDrawingDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DDrawingDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        public event DDrawingDocEvents_RegenPostNotifyEventHandler RegenPostNotify;

        internal override void OnUserSelectionPost() { SldWorks.Fire(UserSelectionPostNotify); }
        internal override void OnNewSelection() { SldWorks.Fire(NewSelectionNotify); }
        internal override void OnClearSelections() { SldWorks.Fire(ClearSelectionsNotify); }
        internal override void OnDestroy(int destroyType) { SldWorks.Fire(DestroyNotify2, destroyType); }
        internal override void OnFileSave(string fileName) { SldWorks.Fire(FileSaveNotify, fileName); }
        internal override void OnRegen() { SldWorks.Fire(RegenPostNotify); }
    }
}
