// Stand-in for Grasshopper, written from the plug-in's calls: the goo types that carry data
// between parameters, and their conversions.
using System;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        /// <summary>The plain value the goo carries.</summary>
        object ScriptVariable();
        bool CastFrom(object source);
        bool CastTo<Q>(ref Q target);
    }

    public interface IGH_GeometricGoo : IGH_Goo { }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T Value { get; set; }
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }
        public virtual bool IsValid => Value != null;
        public virtual string TypeName => typeof(T).Name;
        public virtual string TypeDescription => TypeName;
        /// <summary>
        /// Every goo gets a shallow MemberwiseClone here, while Grasshopper's GH_Goo&lt;T&gt;
        /// leaves Duplicate abstract, as it does IsValid, TypeName, TypeDescription and ToString,
        /// for each type to implement.
        /// </summary>
        public virtual IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
        public object ScriptVariable() => Value;
        public virtual bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            if (!(source is T t)) return false;
            Value = t;
            return true;
        }
        public virtual bool CastTo<Q>(ref Q target)
        {
            if (!(Value is Q q)) return false;
            target = q;
            return true;
        }
        public override string ToString() => Value?.ToString() ?? "Null";
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }
    }

    /// <summary>Carries any object that has no goo type of its own.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            if (!(source is double || source is int || source is decimal)) return false;
            Value = Convert.ToDouble(source);
            return true;
        }
        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q) != typeof(int)) return base.CastTo(ref target);
            target = (Q)(object)(int)Math.Round(Value);
            return true;
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            if (source is double d) { Value = (int)Math.Round(d); return true; }
            return base.CastFrom(source);
        }
        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q) != typeof(double)) return base.CastTo(ref target);
            target = (Q)(object)(double)Value;
            return true;
        }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
    }

    public class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
    }

    /// <summary>A surface, which also converts to a single-face brep.</summary>
    public class GH_Surface : GH_GeometricGoo<Surface>
    {
        public GH_Surface() { }
        public GH_Surface(Surface value) : base(value) { }
        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q) != typeof(Brep) || Value == null) return base.CastTo(ref target);
            target = (Q)(object)Brep.CreateFromSurface(Value);
            return true;
        }
    }

    /// <summary>A brep, which a surface converts into.</summary>
    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            if (!(source is Surface s)) return base.CastFrom(source);
            Value = Brep.CreateFromSurface(s);
            return true;
        }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }
    }
}
