// Stand-in for Grasshopper, written from the plug-in's calls: parameters, their persistent data,
// and the number slider.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>The address of a data branch; the data here has one branch.</summary>
    public class GH_Path
    {
        /// <summary>
        /// The index is dropped, so every path here is the same, unlike a Grasshopper GH_Path,
        /// which keeps its indices and tells branches apart.
        /// </summary>
        public GH_Path(int index) { }
    }

    /// <summary>The data of a parameter, kept here as one branch.</summary>
    public class GH_Structure<T> : IEnumerable<T> where T : IGH_Goo
    {
        readonly List<T> items = new List<T>();
        public void Clear() => items.Clear();
        /// <summary>
        /// The path is ignored and all items go into one flat list, where Grasshopper's
        /// GH_Structure files each item under its path's branch.
        /// </summary>
        public void Append(T data, GH_Path path) => items.Add(data);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>A parameter holding goo of type T: wired to sources, or holding persistent data.</summary>
    public abstract class GH_Param<T> : GH_DocumentObject, IGH_Param where T : class, IGH_Goo
    {
        protected GH_Param(string name, string nickname) : base(name, nickname, "", "Params", "Primitive") { }
        readonly List<IGH_Param> sources = new List<IGH_Param>();
        readonly List<IGH_Goo> data = new List<IGH_Goo>();
        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public IList<IGH_Param> Sources => sources;
        public int SourceCount => sources.Count;
        public IList<IGH_Goo> VolatileData => data;

        public void AddSource(IGH_Param source)
        {
            sources.Add(source);
            ExpireSolution(false);
        }

        /// <summary>Converts a value into this parameter's goo; null when it can't be.</summary>
        protected virtual T Cast(object value)
        {
            var goo = GH_Convert.ToGoo(value);
            if (goo is T t) return t;
            var res = (T)Activator.CreateInstance(typeof(T));
            return res.CastFrom(goo) ? res : null;
        }

        public bool AddVolatileData(GH_Path path, int index, object value)
        {
            if (value == null) return false;
            var goo = Cast(value);
            if (goo == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {GH_Convert.ToGoo(value).TypeName} to {typeof(T).Name}");
                return false;
            }
            data.Add(goo);
            return true;
        }

        public virtual void CollectData()
        {
            data.Clear();
            if (sources.Count == 0) data.AddRange(PersistentData.Cast<IGH_Goo>());
            else foreach (var s in sources) foreach (var g in s.VolatileData) AddVolatileData(null, data.Count, g);
        }

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values) { var goo = Cast(v); if (goo != null) PersistentData.Append(goo, new GH_Path(0)); }
        }

        internal override IEnumerable<GH_DocumentObject> Upstream => sources.Select(s => ((GH_DocumentObject)s).TopLevel);
        internal override void ComputeData() { ClearRuntimeMessages(); CollectData(); }

        public override bool Write(GH_IWriter writer)
        {
            var items = PersistentData.ToList();
            writer.SetInt32("count", items.Count);
            for (int i = 0; i < items.Count; i++) writer.SetItem("data", i, items[i].Duplicate());
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            PersistentData.Clear();
            for (int i = 0, n = reader.GetInt32("count"); i < n; i++) PersistentData.Append((T)reader.GetItem("data", i), new GH_Path(0));
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_Param<GH_Number> { public Param_Number() : base("Number", "Num") { } }
    public class Param_Boolean : GH_Param<GH_Boolean> { public Param_Boolean() : base("Boolean", "Bool") { } }
    public class Param_String : GH_Param<GH_String> { public Param_String() : base("Text", "Txt") { } }
    public class Param_Plane : GH_Param<GH_Plane> { public Param_Plane() : base("Plane", "Pln") { } }
    public class Param_Vector : GH_Param<GH_Vector> { public Param_Vector() : base("Vector", "Vec") { } }
    public class Param_Curve : GH_Param<GH_Curve> { public Param_Curve() : base("Curve", "Crv") { } }
    public class Param_Surface : GH_Param<GH_Surface> { public Param_Surface() : base("Surface", "Srf") { } }
    public class Param_Mesh : GH_Param<GH_Mesh> { public Param_Mesh() : base("Mesh", "M") { } }

    public class Param_Integer : GH_Param<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int") { }
        readonly Dictionary<int, string> named = new Dictionary<int, string>();
        /// <summary>Names a value, as listed in the input's menu.</summary>
        public void AddNamedValue(string name, int value) => named[value] = name;
    }

    /// <summary>Any geometry, kept as the geometric goo it arrives in.</summary>
    public class Param_Geometry : GH_Param<IGH_GeometricGoo>
    {
        public Param_Geometry() : base("Geometry", "Geo") { }
        protected override IGH_GeometricGoo Cast(object value) => GH_Convert.ToGoo(value) as IGH_GeometricGoo;
    }

    /// <summary>Any data, kept as the goo it arrives in.</summary>
    public class Param_GenericObject : GH_Param<IGH_Goo>
    {
        public Param_GenericObject() : base("Data", "D") { }
        protected override IGH_Goo Cast(object value) => GH_Convert.ToGoo(value);
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_SliderBase
    {
        decimal value;
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1;
        /// <summary>The value, kept inside Minimum..Maximum.</summary>
        public decimal Value { get => value; set => this.value = Math.Max(Minimum, Math.Min(Maximum, value)); }
    }

    /// <summary>A slider that feeds its value to the inputs wired to it.</summary>
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider") { }
        public GH_SliderBase Slider { get; } = new GH_SliderBase();
        public bool SetSliderValue(decimal value)
        {
            Slider.Value = value;
            return Slider.Value == value;
        }
        public override void CollectData()
        {
            VolatileData.Clear();
            VolatileData.Add(new GH_Number((double)Slider.Value));
        }
    }
}
