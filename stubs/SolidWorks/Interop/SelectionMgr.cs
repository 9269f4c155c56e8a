/*
 * Stand-in for SolidWorks' SelectionMgr and SelectData: a document's selection as an ordered list
 * of selected items (DisplayDimension or Entity), each with its mark. Indexes are 1-based; a mark
 * argument of -1 means every item whatever its mark, any other value only the items with that mark.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class SelectionMgr
    {
        private readonly List<KeyValuePair<object, int>> mItems = new List<KeyValuePair<object, int>>();

        internal SelectionMgr() { }

        public int GetSelectedObjectCount2(int Mark) { return Marked(Mark).Count; }

        /// <summary>A swSelectType_e value; swSelNOTHING for an index out of range.</summary>
        public int GetSelectedObjectType3(int Index, int Mark)
        {
            object item = At(Index, Mark);
            if (item is DisplayDimension) return (int)swSelectType_e.swSelDIMENSIONS;
            var e = item as Entity;
            return e != null ? (int)e.SelectType : (int)swSelectType_e.swSelNOTHING;
        }

        /// <summary>The selected DisplayDimension or Entity; null for an index out of range.</summary>
        public object GetSelectedObject6(int Index, int Mark) { return At(Index, Mark); }

        /// <summary>The assembly component a selected dimension belongs to; null for one of the document itself.</summary>
        public Component2 GetSelectedObjectsComponent3(int Index, int Mark)
        {
            var dd = At(Index, Mark) as DisplayDimension;
            return dd == null ? null : dd.Component;
        }

        public int GetSelectedObjectMark(int Index)
        {
            return Index >= 1 && Index <= mItems.Count ? mItems[Index - 1].Value : -1;
        }

        /// <summary>Deselects the item at an index among those of that mark; returns how many were removed (0 or 1).</summary>
        public int DeSelect2(object IndexArray, int Mark)
        {
            List<KeyValuePair<object, int>> marked = Marked(Mark);
            int index = IndexArray is int ? (int)IndexArray : 0;
            if (index < 1 || index > marked.Count) return 0;
            mItems.Remove(marked[index - 1]);
            return 1;
        }

        public SelectData CreateSelectData() { return new SelectData(); }

        // ---- stand-in internals ----

        internal List<object> Items { get { return mItems.Select(i => i.Key).ToList(); } }

        internal void Clear() { mItems.Clear(); }

        /// <summary>Appends an item (an item already selected keeps its place and takes the new mark).</summary>
        internal void Add(object item, int mark)
        {
            int at = mItems.FindIndex(i => ReferenceEquals(i.Key, item));
            if (at >= 0) mItems[at] = new KeyValuePair<object, int>(item, mark);
            else mItems.Add(new KeyValuePair<object, int>(item, mark));
        }

        private List<KeyValuePair<object, int>> Marked(int mark)
        {
            return mark == -1 ? mItems.ToList() : mItems.Where(i => i.Value == mark).ToList();
        }

        private object At(int index, int mark)
        {
            List<KeyValuePair<object, int>> marked = Marked(mark);
            return index >= 1 && index <= marked.Count ? marked[index - 1].Key : null;
        }
    }

    public class SelectData
    {
        /// <summary>The mark the item selected with this data gets.</summary>
        public int Mark { get; set; }
    }
}
