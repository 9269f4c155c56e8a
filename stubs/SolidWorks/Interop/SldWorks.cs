/*
 * Stand-in for SolidWorks' application object (SldWorks): the open documents and the active one,
 * opening and activating documents through the API, the brightness theme, the application events,
 * and the user's actions. API calls change state quietly, except that OpenDoc6 raises what an open
 * raises and ActivateDoc3 raises ActiveModelDocChangeNotify when it changes the active document,
 * as SolidWorks does. Each User* method does what the user does and raises the events SolidWorks
 * raises for it, on the calling thread; a bad input throws InvalidOperationException,
 * ArgumentException or FileNotFoundException with a one-line message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SolidWorks.Interop.swconst;
using SolidWorks.Model;

namespace SolidWorks.Interop.sldworks
{
    public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_DocumentLoadNotify2EventHandler(string docTitle, string docPath);
    public delegate int DSldWorksEvents_FileOpenNotify2EventHandler(string FileName);
    public delegate int DSldWorksEvents_CommandCloseNotifyEventHandler(int Command, int reason);

    public partial class SldWorks
    {
        /// <summary>swUserPreferenceIntegerValue 554: the brightness theme, 0 light, 1 medium, 2 dark, 3 medium light.</summary>
        private const int BrightnessThemePreference = 554;

        /// <summary>Open documents, in the order they were opened (hidden ones included).</summary>
        private readonly List<ModelDoc2> mDocs = new List<ModelDoc2>();
        /// <summary>Open documents, the most recently active first.</summary>
        private readonly List<ModelDoc2> mRecent = new List<ModelDoc2>();
        private ModelDoc2 mActive;
        private int mTheme;
        /// <summary>COLORREF (0x00BBGGRR) interface colours; the first is the panel background.</summary>
        private int[] mThemeColors = { 0x00F0F0F0, 0x00FFFFFF, 0x00202020, 0x00D77800 };

        public SldWorks() { }

        public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
        public event DSldWorksEvents_DocumentLoadNotify2EventHandler DocumentLoadNotify2;
        public event DSldWorksEvents_FileOpenNotify2EventHandler FileOpenNotify2;
        public event DSldWorksEvents_CommandCloseNotifyEventHandler CommandCloseNotify;

        // ---------------- API ----------------

        public ModelDoc2 IActiveDoc2 { get { return mActive; } }

        /// <summary>Every open document (an object[] of ModelDoc2), hidden ones included.</summary>
        public object GetDocuments() { return mDocs.Cast<object>().ToArray(); }

        /// <summary>The open document with that full path or title, else null.</summary>
        public ModelDoc2 IGetOpenDocumentByName2(string DocumentName)
        {
            return FindOpen(DocumentName);
        }

        /// <summary>
        /// Opens a model file, visible and active, raising what an open raises. An open document is
        /// returned as it is; a missing file sets swFileNotFoundError and a file that is not a
        /// stand-in model sets swGenericError, and both return null.
        /// </summary>
        public ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings)
        {
            Errors = 0;
            Warnings = 0;
            ModelDoc2 open = FindOpen(FileName);
            if (open != null) return open;
            if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
            {
                Errors = (int)swFileLoadError_e.swFileNotFoundError;
                return null;
            }
            try { return Open(Path.GetFullPath(FileName)); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is IOException)
            {
                Errors = (int)swFileLoadError_e.swGenericError;
                return null;
            }
        }

        /// <summary>Shows and activates the open document with that title (or full path); null when none.</summary>
        public object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors)
        {
            ModelDoc2 doc = FindOpen(Name);
            if (doc == null)
            {
                Errors = 1; // swActivateDocError_e.swGenericActivateError
                return null;
            }
            Errors = 0;
            Activate(doc);
            return doc;
        }

        public int GetUserPreferenceIntegerValue(int UserPreferenceValue)
        {
            return UserPreferenceValue == BrightnessThemePreference ? mTheme : 0;
        }

        /// <summary>The current theme's interface colours as COLORREF ints (0x00BBGGRR); returns their count.</summary>
        public int GetInterfaceBrightnessThemeColors(out object Colors)
        {
            Colors = (int[])mThemeColors.Clone();
            return mThemeColors.Length;
        }

        // ---------------- the user's actions ----------------

        /// <summary>
        /// The user opens a model file: it becomes visible and active, with FileOpenNotify2,
        /// DocumentLoadNotify2 (also for each component model an assembly loads, hidden) and
        /// ActiveModelDocChangeNotify. A file already open is only activated (with FileOpenNotify2 when
        /// it was loaded hidden, as a component).
        /// </summary>
        public ModelDoc2 UserOpen(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("open needs a file path");
            string full = Path.GetFullPath(path);
            ModelDoc2 open = FindOpen(full);
            if (open != null)
            {
                // A model loaded hidden (an assembly's component) opens in its own window now.
                if (!open.Visible) Fire(FileOpenNotify2, open.GetPathName());
                Activate(open);
                return open;
            }
            if (!File.Exists(full)) throw new FileNotFoundException("no such file: " + full, full);
            return Open(full);
        }

        /// <summary>The user brings an open document (by title, or full path) to the front.</summary>
        public void UserActivate(string title)
        {
            ModelDoc2 doc = FindOpen(title);
            if (doc == null) throw new ArgumentException("no open document titled '" + title + "'");
            Activate(doc);
        }

        /// <summary>
        /// The user closes the active document: DestroyNotify2(swDestroyNotifyDestroy), or
        /// swDestroyNotifyHidden when an open assembly still uses it (it stays loaded, hidden); an
        /// assembly's hidden component models that nothing else uses close with it. The most
        /// recently active visible document then becomes active, with ActiveModelDocChangeNotify.
        /// </summary>
        public void UserClose()
        {
            ModelDoc2 doc = ActiveOrThrow();
            Close(doc);
            mActive = mRecent.FirstOrDefault(d => d.Visible);
            if (mActive != null) Touch(mActive);
            Fire(ActiveModelDocChangeNotify);
        }

        /// <summary>
        /// The user selects items of the active document (dimensions by name, entities by id),
        /// replacing the selection: NewSelectionNotify, then UserSelectionPostNotify.
        /// </summary>
        public void UserSelect(string[] items)
        {
            ModelDoc2 doc = ActiveOrThrow();
            if (items == null || items.Length == 0) throw new ArgumentException("select needs at least one item");
            var picked = new List<object>();
            foreach (string item in items)
            {
                object found = (object)doc.FindDimension(item) ?? doc.FindEntity(item);
                if (found == null) throw new ArgumentException("no dimension or entity '" + item + "' in " + doc.GetTitle());
                picked.Add(found);
            }
            doc.ISelectionManager.Clear();
            foreach (object o in picked) doc.ISelectionManager.Add(o, 0);
            doc.OnNewSelection();
            doc.OnUserSelectionPost();
        }

        /// <summary>The user clears the active document's selection: ClearSelectionsNotify.</summary>
        public void UserClear()
        {
            ModelDoc2 doc = ActiveOrThrow();
            doc.ISelectionManager.Clear();
            doc.OnClearSelections();
        }

        /// <summary>The user edits a dimension of the active document (by name, in the units it shows); no event until a rebuild.</summary>
        public void UserSetDimension(string name, double value)
        {
            ModelDoc2 doc = ActiveOrThrow();
            DisplayDimension dd = doc.FindDimension(name);
            if (dd == null) throw new ArgumentException("no dimension '" + name + "' in " + doc.GetTitle());
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("not a dimension value: " + value);
            dd.Dimension.Value = value;
        }

        /// <summary>The user rebuilds the active document: RegenPostNotify2 (part, assembly) or RegenPostNotify (drawing).</summary>
        public void UserRebuild()
        {
            ActiveOrThrow().OnRegen();
        }

        /// <summary>The user saves the active document: FileSaveNotify with its path (the file itself is left as it is).</summary>
        public void UserSave()
        {
            ModelDoc2 doc = ActiveOrThrow();
            doc.OnFileSave(doc.GetPathName());
        }

        /// <summary>The user closes the dialog of a command: CommandCloseNotify(command, 0).</summary>
        public void UserCloseCommand(int command)
        {
            Fire(CommandCloseNotify, command, 0);
        }

        /// <summary>The user picks a brightness theme (0 to 3) and, when given, its interface colours (COLORREF ints).</summary>
        public void SetTheme(int theme, int[] colorRefs)
        {
            if (theme < 0 || theme > 3) throw new ArgumentException("the theme is 0 to 3, not " + theme);
            if (colorRefs != null && colorRefs.Length == 0) throw new ArgumentException("no theme colours given");
            mTheme = theme;
            if (colorRefs != null) mThemeColors = (int[])colorRefs.Clone();
        }

        /// <summary>The active document and its selection, then the open documents, for the main window.</summary>
        public string Describe()
        {
            if (mActive == null)
                return mDocs.Count == 0 ? "no document open" : "no active document\nopen: " + OpenList();
            var sb = new StringBuilder();
            sb.Append(mActive.GetTitle()).Append(" (").Append(KindName(mActive)).Append(")  selection: ");
            List<object> selected = mActive.ISelectionManager.Items;
            sb.Append(selected.Count == 0 ? "none" : string.Join(", ", selected.Select(NameOf)));
            sb.Append("\nopen: ").Append(OpenList());
            return sb.ToString();
        }

        // ---------------- stand-in internals ----------------

        internal ModelDoc2 FindOpen(string nameOrPath)
        {
            if (string.IsNullOrWhiteSpace(nameOrPath)) return null;
            string full = null;
            try { if (Path.IsPathRooted(nameOrPath) || nameOrPath.IndexOfAny(new[] { '/', '\\' }) >= 0) full = Path.GetFullPath(nameOrPath); }
            catch { }
            return mDocs.FirstOrDefault(d => string.Equals(d.GetPathName(), full ?? nameOrPath, StringComparison.OrdinalIgnoreCase))
                ?? mDocs.FirstOrDefault(d => string.Equals(d.GetTitle(), nameOrPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Loads a model file (and its components, hidden), makes it the visible active document and raises the open events.</summary>
        private ModelDoc2 Open(string fullPath)
        {
            var loaded = new List<ModelDoc2>();
            int before = mDocs.Count;
            ModelDoc2 doc;
            try { doc = Load(fullPath, loaded); }
            catch
            {
                mDocs.RemoveRange(before, mDocs.Count - before);
                throw;
            }
            doc.Visible = true;
            mActive = doc;
            Touch(doc);
            Fire(FileOpenNotify2, doc.GetPathName());
            foreach (ModelDoc2 component in loaded.Where(d => d != doc))
                Fire(DocumentLoadNotify2, component.GetTitle(), component.GetPathName());
            Fire(DocumentLoadNotify2, doc.GetTitle(), doc.GetPathName());
            Fire(ActiveModelDocChangeNotify);
            return doc;
        }

        /// <summary>Reads one model file into a hidden open document, opening its components' models first.</summary>
        private ModelDoc2 Load(string fullPath, List<ModelDoc2> loaded)
        {
            ModelDoc2 open = FindOpen(fullPath);
            if (open != null) return open;
            ModelFile file = ModelFile.Load(fullPath);
            ModelDoc2 doc = ModelDoc2.Create(this, fullPath, file.Type);
            mDocs.Add(doc);
            foreach (ModelFile.ComponentLine c in file.Components)
                if (File.Exists(c.Path) && ModelFile.TypeOf(c.Path) != swDocumentTypes_e.swDocNONE)
                    Load(c.Path, loaded); // a missing component model stays missing, as a lost reference
            doc.Build(file);
            loaded.Add(doc);
            return doc;
        }

        private void Activate(ModelDoc2 doc)
        {
            doc.Visible = true;
            if (mActive == doc) return;
            mActive = doc;
            Touch(doc);
            Fire(ActiveModelDocChangeNotify);
        }

        private void Touch(ModelDoc2 doc)
        {
            mRecent.Remove(doc);
            mRecent.Insert(0, doc);
        }

        private void Close(ModelDoc2 doc)
        {
            doc.ISelectionManager.Clear();
            if (mDocs.Any(a => a != doc && a.Components.Any(c => c.Doc == doc)))
            {
                doc.Visible = false;
                doc.OnDestroy((int)swDestroyNotifyType_e.swDestroyNotifyHidden);
                return;
            }
            doc.OnDestroy((int)swDestroyNotifyType_e.swDestroyNotifyDestroy);
            mDocs.Remove(doc);
            mRecent.Remove(doc);
            doc.IsClosed = true;
            foreach (Component2 c in doc.Components)
                if (c.Doc != null && !c.Doc.Visible && !c.Doc.IsClosed && !mDocs.Any(a => a.Components.Any(x => x.Doc == c.Doc)))
                    Close(c.Doc);
        }

        private ModelDoc2 ActiveOrThrow()
        {
            if (mActive == null) throw new InvalidOperationException("no document is active");
            return mActive;
        }

        private string OpenList()
        {
            return string.Join(", ", mDocs.Select(d => d.GetTitle() + (d.Visible ? "" : " (hidden)")));
        }

        private static string KindName(ModelDoc2 doc)
        {
            switch ((swDocumentTypes_e)doc.GetType())
            {
                case swDocumentTypes_e.swDocPART: return "part";
                case swDocumentTypes_e.swDocASSEMBLY: return "assembly";
                default: return "drawing";
            }
        }

        private static string NameOf(object item)
        {
            var dd = item as DisplayDimension;
            if (dd != null) return dd.Dimension.FullName + " = " + dd.Dimension.Value.ToString("R", CultureInfo.InvariantCulture);
            var e = item as Entity;
            return e != null ? e.Id : "?";
        }

        /// <summary>
        /// Raises an event on the calling thread, handler by handler, as COM event sinks are called:
        /// a handler that throws is reported on standard error and the others still run.
        /// </summary>
        internal static void Fire(Delegate handlers, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { handler.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    Console.Error.WriteLine("SolidWorks stand-in: an event handler threw " + (ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message);
                }
            }
        }
    }
}
