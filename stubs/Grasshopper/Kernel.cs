// Stand-in for Grasshopper, written from the plug-in's calls: plug-in description, document
// objects, components with their parameters, data access, conversions and the document that
// wires and solves them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list }
    public enum GH_RuntimeMessageLevel { Remark, Warning, Error }
    /// <summary>
    /// Only primary exists here, while Grasshopper's GH_Exposure also has further values such as
    /// secondary, tertiary and hidden.
    /// </summary>
    public enum GH_Exposure { primary }
    public enum GH_Conversion { Exact, Primary }
    public enum GH_LoadingInstruction { Proceed, Abort }

    /// <summary>Describes the plug-in assembly to the host.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual Bitmap Icon => null;
        public virtual string Version => null;
    }

    /// <summary>Runs before the plug-in's components are loaded.</summary>
    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public abstract class GH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; }
        public string SubCategory { get; }
        public virtual Guid ComponentGuid => Guid.Empty;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public virtual GH_Exposure Exposure => GH_Exposure.primary;

        internal GH_Document document;
        /// <summary>The component holding this parameter, or null for an object of its own.</summary>
        internal GH_DocumentObject parent;
        internal GH_DocumentObject TopLevel => parent ?? this;
        public GH_Document OnPingDocument() => TopLevel.document;

        readonly List<(GH_RuntimeMessageLevel level, string text)> messages = new List<(GH_RuntimeMessageLevel, string)>();
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => TopLevel.messages.Add((level, text));
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
            => messages.Where(m => m.level == level).Select(m => m.text).ToList();
        internal void ClearRuntimeMessages() => messages.Clear();

        /// <summary>True until the object is solved; solving it again is then due.</summary>
        internal bool Expired = true;
        /// <summary>The objects whose data this one reads.</summary>
        internal abstract IEnumerable<GH_DocumentObject> Upstream { get; }
        internal abstract void ComputeData();

        /// <summary>Marks this object and everything downstream for a new solution, and runs one
        /// when recompute is true.</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            var top = TopLevel;
            if (!top.Expired)
            {
                top.Expired = true;
                var doc = top.document;
                if (doc != null) foreach (var o in doc.Objects.Where(o => o.Upstream.Contains(top)).ToList()) o.ExpireSolution(false);
            }
            if (recompute) top.document?.NewSolution(false);
        }

        public void RecordUndoEvent(string undoName) => OnPingDocument()?.UndoServer.Record(undoName);

        /// <summary>Lets the object add its own items to the context menu the host builds.</summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu) => false;
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click)
        {
            var item = new ToolStripMenuItem(text);
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    public interface IGH_Param
    {
        string Name { get; }
        string NickName { get; }
        string Description { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        IList<IGH_Param> Sources { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        /// <summary>The data of the last solution.</summary>
        IList<IGH_Goo> VolatileData { get; }
        /// <summary>Stores data converted into the parameter's type.</summary>
        bool AddVolatileData(GH_Path path, int index, object data);
        /// <summary>Takes the sources' data, converted, or else the persistent data.</summary>
        void CollectData();
        /// <summary>Replaces the data stored in the parameter itself.</summary>
        void SetPersistentData(params object[] values);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
    }

    public abstract class GH_Component : GH_DocumentObject
    {
        /// <summary>Registers the inputs and outputs, as the host does on creation.</summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }
        /// <summary>
        /// Only the component's own items are added here, while Grasshopper's GH_Component menu
        /// also carries its standard entries, such as Preview and Enabled, ahead of them.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu) { AppendAdditionalComponentMenuItems(menu); return true; }

        internal override IEnumerable<GH_DocumentObject> Upstream
            => Params.Input.SelectMany(p => p.Sources).Select(s => ((GH_DocumentObject)s).TopLevel);

        internal override void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var p in Params.Input) p.CollectData();
            foreach (var p in Params.Output) p.VolatileData.Clear();
            // SolveInstance runs exactly once per solution in this stub, whatever the inputs'
            // access or item counts, whereas Grasshopper repeats it for each combination of items
            // on item-access inputs.
            try { SolveInstance(new DataAccess(this)); }
            catch (Exception e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception: " + e.Message); }
        }

        /// <summary>Stores each input's persistent data in chunk "param_input" at its index.</summary>
        public override bool Write(GH_IWriter writer)
        {
            // Only the inputs' persistent data are written here, while Grasshopper's component
            // archive also stores its outputs and the object's own identity.
            for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
            return true;
        }

        /// <summary>Reads the inputs back; fails when the archive holds another number of inputs.</summary>
        public override bool Read(GH_IReader reader)
        {
            int n = 0;
            while (reader.FindChunk("param_input", n) != null) n++;
            if (n != Params.Input.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Input count mismatch: {n} saved, {Params.Input.Count} expected");
                return false;
            }
            for (int i = 0; i < n; i++) Params.Input[i].Read(reader.FindChunk("param_input", i));
            return true;
        }

        sealed class DataAccess : IGH_DataAccess
        {
            readonly GH_Component owner;
            public DataAccess(GH_Component c) { owner = c; }

            bool Convert<T>(IGH_Goo goo, ref T destination)
            {
                if (goo is T t) { destination = t; return true; }
                if (goo.CastTo(ref destination)) return true;
                owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {goo.TypeName} to {typeof(T).Name}");
                return false;
            }
            public bool GetData<T>(int index, ref T destination)
            {
                var data = owner.Params.Input[index].VolatileData;
                // Only the first item is read, so any further items on an item input are ignored
                // in this stub.
                return data.Count > 0 && data[0] != null && Convert(data[0], ref destination);
            }
            public bool GetDataList<T>(int index, List<T> list)
            {
                bool any = false;
                foreach (var goo in owner.Params.Input[index].VolatileData)
                {
                    T v = default;
                    if (goo != null && Convert(goo, ref v)) { list.Add(v); any = true; }
                }
                return any;
            }
            public bool SetData(int index, object data)
            {
                var p = owner.Params.Output[index];
                p.VolatileData.Clear();
                // The whole output is replaced by one item at path 0, whereas Grasshopper stores
                // the item at the current iteration's path and index.
                return p.AddVolatileData(new GH_Path(0), 0, data);
            }
        }

        static int Register(GH_Component owner, List<IGH_Param> list, IGH_Param p, string name, string nick,
            string desc, GH_ParamAccess access, params object[] defaults)
        {
            var o = (GH_DocumentObject)p;
            o.Name = name; o.NickName = nick; o.Description = desc; o.parent = owner;
            p.Access = access;
            p.SetPersistentData(defaults);
            list.Add(p);
            return list.Count - 1;
        }

        /// <summary>Adds inputs; a default value becomes the input's persistent data.</summary>
        public class GH_InputParamManager
        {
            readonly GH_Component owner;
            internal GH_InputParamManager(GH_Component c) { owner = c; }
            public IGH_Param this[int index] => owner.Params.Input[index];
            public IGH_Param Param(int index) => this[index];
            int Add(IGH_Param p, string n, string nick, string d, GH_ParamAccess a, params object[] def)
                => Register(owner, owner.Params.Input, p, n, nick, d, a, def);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Geometry(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_GenericObject(), name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Curve(), name, nickname, description, access);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Surface(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Mesh(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_String(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default)
                => Add(new Param_String(), name, nickname, description, access, @default);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default)
                => Add(new Param_Integer(), name, nickname, description, access, @default);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default)
                => Add(new Param_Number(), name, nickname, description, access, @default);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
                => Add(new Param_Boolean(), name, nickname, description, access, @default);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default)
                => Add(new Param_Plane(), name, nickname, description, access, @default);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default)
                => Add(new Param_Vector(), name, nickname, description, access, @default);
        }

        public class GH_OutputParamManager
        {
            readonly GH_Component owner;
            internal GH_OutputParamManager(GH_Component c) { owner = c; }
            int Add(IGH_Param p, string n, string nick, string d, GH_ParamAccess a)
                => Register(owner, owner.Params.Output, p, n, nick, d, a);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_GenericObject(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Mesh(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_String(), name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Number(), name, nickname, description, access);
        }
    }

    public class GH_ComponentParamServer
    {
        readonly GH_Component owner;
        internal GH_ComponentParamServer(GH_Component c) { owner = c; }
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
        public bool RegisterInputParam(IGH_Param p)
        {
            ((GH_DocumentObject)p).parent = owner;
            Input.Add(p);
            return true;
        }
        /// <summary>Removes an input; isolate also removes its wires.</summary>
        public bool UnregisterInputParameter(IGH_Param p, bool isolate)
        {
            if (isolate) p.Sources.Clear();
            return Input.Remove(p);
        }
        /// <summary>The inputs changed, so the last solution no longer matches them.</summary>
        public void OnParametersChanged() => owner.ExpireSolution(false);
    }

    public class GH_UndoServer
    {
        readonly List<string> names = new List<string>();
        public int UndoCount => names.Count;
        /// <summary>The name of the step an undo would take back.</summary>
        public string FirstUndoName => names.LastOrDefault();
        internal void Record(string name) => names.Add(name);
    }

    /// <summary>Holds components and sliders, and solves them upstream first.</summary>
    public class GH_Document
    {
        readonly List<GH_DocumentObject> objects = new List<GH_DocumentObject>();
        public IList<GH_DocumentObject> Objects => objects;
        public GH_UndoServer UndoServer { get; } = new GH_UndoServer();

        public bool AddObject(GH_DocumentObject obj, bool update)
        {
            obj.document = this;
            objects.Add(obj);
            obj.ExpireSolution(update);
            return true;
        }

        /// <summary>Solves every expired object once, each after the objects it reads from.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (expireAllObjects) foreach (var o in objects) o.Expired = true;
            var done = new HashSet<GH_DocumentObject>();
            void Solve(GH_DocumentObject o)
            {
                if (!o.Expired || !done.Add(o)) return;
                foreach (var u in o.Upstream) Solve(u);
                o.ComputeData();
                o.Expired = false;
            }
            foreach (var o in objects.ToList()) Solve(o);
        }
    }

    public static class GH_Convert
    {
        public static bool ToMesh(object data, ref Mesh mesh, GH_Conversion level) => To(data, ref mesh, level);
        public static bool ToBrep(object data, ref Brep brep, GH_Conversion level) => To(data, ref brep, level);
        public static bool ToPoint3d(object data, ref Point3d point, GH_Conversion level) => To(data, ref point, level);
        public static bool ToCurve(object data, ref Curve curve, GH_Conversion level) => To(data, ref curve, level);

        /// <summary>Exact takes the value only when it already has the type; Primary also
        /// converts, as a surface into a brep.</summary>
        static bool To<T>(object data, ref T target, GH_Conversion level)
        {
            if (data is IGH_Goo g)
            {
                if (level != GH_Conversion.Exact) return g.CastTo(ref target);
                data = g.ScriptVariable();
            }
            if (!(data is T t)) return false;
            target = t;
            return true;
        }

        /// <summary>Wraps a plain value in the goo of its type.</summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo g: return g;
                case double d: return new GH_Number(d);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Point3d p: return new GH_Point(p);
                case Rhino.Geometry.Point pt: return new GH_Point(pt.Location);
                case Vector3d v: return new GH_Vector(v);
                case Plane pl: return new GH_Plane(pl);
                case Curve c: return new GH_Curve(c);
                case Surface sf: return new GH_Surface(sf);
                case Brep br: return new GH_Brep(br);
                case Mesh m: return new GH_Mesh(m);
                default: return new GH_ObjectWrapper(data);
            }
        }
    }
}
