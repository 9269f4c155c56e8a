/*
 * Stand-in for the SolidWorks model items the add-in handles: Entity (a selectable face, edge or
 * vertex of a stand-in model file, with the values Measure reports for it), DisplayDimension and
 * Dimension, Component2 (an assembly's component) and ModelView (a document's view, which has no
 * native window here).
 */
using System.Collections.Generic;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class Entity
    {
        internal readonly ModelDoc2 Doc;
        internal readonly string Id;
        internal readonly swSelectType_e SelectType;
        /// <summary>Measure property name to value, in system units (m, m2, rad; 1 for true).</summary>
        internal readonly Dictionary<string, double> Values;

        internal Entity(ModelDoc2 doc, string id, swSelectType_e type, Dictionary<string, double> values)
        {
            Doc = doc;
            Id = id;
            SelectType = type;
            Values = new Dictionary<string, double>(values);
        }

        /// <summary>Selects the entity in its document (appended, or replacing the selection) with Data's mark; false once the document is closed.</summary>
        public bool Select4(bool Append, SelectData Data)
        {
            if (Doc.IsClosed) return false;
            if (!Append) Doc.ISelectionManager.Clear();
            Doc.ISelectionManager.Add(this, Data == null ? 0 : Data.Mark);
            return true;
        }
    }

    public class DisplayDimension
    {
        internal readonly ModelDoc2 Doc;
        internal readonly Dimension Dimension;
        /// <summary>The assembly component whose model holds the dimension; null for the document's own.</summary>
        internal readonly Component2 Component;
        private readonly int mPrecision;

        internal DisplayDimension(ModelDoc2 doc, Dimension dimension, Component2 component, int precision)
        {
            Doc = doc;
            Dimension = dimension;
            Component = component;
            mPrecision = precision;
        }

        public Dimension GetDimension2(int Index) { return Dimension; }

        /// <summary>Decimal places shown; -2 means the document's default (swDetailingLinearDimPrecision).</summary>
        public int GetPrimaryPrecision2() { return mPrecision; }

        /// <summary>swDimensionType_e: swAngularDimension or swLinearDimension.</summary>
        public int Type2 { get { return (int)(Dimension.Angular ? swDimensionType_e.swAngularDimension : swDimensionType_e.swLinearDimension); } }
    }

    public class Dimension
    {
        internal readonly string Name;
        internal readonly bool Angular;

        internal Dimension(string fullName, double value, bool angular)
        {
            FullName = fullName;
            Name = fullName.Substring(0, fullName.LastIndexOf('@'));
            Value = value;
            Angular = angular;
        }

        /// <summary>name@model, as D1@Sketch1@Bracket.Part (.Assembly, .Drawing).</summary>
        public string FullName { get; private set; }

        /// <summary>The value as the user reads it, in the document's length (or angle) unit.</summary>
        public double Value { get; set; }

        /// <summary>swDimensionParamType_e: swDimensionParamTypeDoubleAngular or swDimensionParamTypeDoubleLinear.</summary>
        public new int GetType()
        {
            return (int)(Angular ? swDimensionParamType_e.swDimensionParamTypeDoubleAngular : swDimensionParamType_e.swDimensionParamTypeDoubleLinear);
        }
    }

    public class Component2
    {
        private readonly string mPath;
        /// <summary>The component's open model; null when its file is missing.</summary>
        internal readonly ModelDoc2 Doc;

        internal Component2(string name, string path, ModelDoc2 doc)
        {
            Name2 = name;
            mPath = path;
            Doc = doc;
        }

        public string Name2 { get; private set; }

        public string GetPathName() { return mPath; }
    }

    public class ModelView
    {
        /// <summary>The view window's handle: 0, as the stand-in draws no native view.</summary>
        public long GetViewHWndx64() { return 0; }

        public int FrameWidth { get { return 1280; } }

        public int FrameHeight { get { return 800; } }
    }
}
