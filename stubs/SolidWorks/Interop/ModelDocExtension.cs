/*
 * Stand-in for SolidWorks' ModelDocExtension: a document's preferences, mass properties, custom
 * properties, measuring, persistent references and selection by name, all from its stand-in
 * model file. A persistent reference is the bytes of "SOLVEpad-ref|<document title>|<dim or
 * entity>|<full dimension name or entity id>": it resolves, with error 0, only in the document
 * whose title it names, while it is open; elsewhere, or when it is not such a reference, the error is 2
 * (swPersistReferencedObject_Invalid), and 1 (swPersistReferencedObject_Deleted) when the document
 * no longer has the item.
 */
using System;
using System.Text;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class ModelDocExtension
    {
        private const string RefTag = "SOLVEpad-ref";
        private const int RefDeleted = 1;
        private const int RefInvalid = 2;

        private readonly ModelDoc2 mDoc;

        internal ModelDocExtension(ModelDoc2 doc) { mDoc = doc; }

        /// <summary>A document preference (swUserPreferenceIntegerValue_e); 0 for one the stand-in does not keep.</summary>
        public int GetUserPreferenceInteger(int UserPreferenceValue, int UserPreferenceOption)
        {
            return mDoc.Pref((swUserPreferenceIntegerValue_e)UserPreferenceValue);
        }

        /// <summary>The mass properties of a part or assembly whose file has a mass line; otherwise null.</summary>
        public IMassProperty CreateMassProperty()
        {
            if (mDoc is DrawingDoc || mDoc.Mass == null) return null;
            return new MassProperty(mDoc);
        }

        /// <summary>The document-level properties (the stand-in has no per-configuration ones).</summary>
        public CustomPropertyManager get_CustomPropertyManager(string Configuration)
        {
            return mDoc.Properties;
        }

        public Measure CreateMeasure() { return new Measure(mDoc); }

        /// <summary>The persistent reference (byte[]) of this document's DisplayDimension or Entity; null for anything else.</summary>
        public object GetPersistReference3(object Dispatch)
        {
            string item = null;
            var dd = Dispatch as DisplayDimension;
            if (dd != null && dd.Doc == mDoc) item = "dim|" + dd.Dimension.FullName;
            var e = Dispatch as Entity;
            if (e != null && e.Doc == mDoc) item = "entity|" + e.Id;
            return item == null ? null : Encoding.UTF8.GetBytes(RefTag + "|" + mDoc.GetTitle() + "|" + item);
        }

        public object GetObjectByPersistReference3(object PersistId, out int ErrorCode)
        {
            var bytes = PersistId as byte[];
            string[] parts = bytes == null ? new string[0] : Encoding.UTF8.GetString(bytes).Split(new[] { '|' }, 4);
            if (mDoc.IsClosed || parts.Length != 4 || parts[0] != RefTag || !parts[1].Equals(mDoc.GetTitle(), StringComparison.OrdinalIgnoreCase) ||
                (parts[2] != "dim" && parts[2] != "entity"))
            {
                ErrorCode = RefInvalid;
                return null;
            }
            object item = parts[2] == "dim" ? (object)mDoc.FindDimension(parts[3]) : mDoc.FindEntity(parts[3]);
            ErrorCode = item == null ? RefDeleted : 0;
            return item;
        }

        /// <summary>
        /// Selects by name: type "DIMENSION" finds a dimension by its short or full name, any other
        /// type an entity by id. Append false replaces the selection.
        /// </summary>
        public bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption)
        {
            object item = Type == "DIMENSION" ? (object)mDoc.FindDimension(Name) : mDoc.FindEntity(Name);
            if (item == null) return false;
            if (!Append) mDoc.ISelectionManager.Clear();
            mDoc.ISelectionManager.Add(item, Mark);
            return true;
        }
    }
}
