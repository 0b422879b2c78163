using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace ReliefTexture
{
    public sealed class ApplyOptions
    {
        public double Depth = 1.0;
        public double Detail = 0.0;
        public double Pierce = 0.0;
        public double Thickness = 0.0;
        public double Fade = 0.0;
        public double RimWidth = 0.1;
        public double Rim;
        public double Radius = 20.0;
        public bool UV;
        public bool Invert;
        public List<GeometryBase> Attractors = new List<GeometryBase>();
    }

    /// <summary>Equality comparer for 64-bit edge keys, with a bit-mixing hash.</summary>
    internal sealed class EdgeKey : IEqualityComparer<long>
    {
        /// <summary>
        /// The comparer is stateless, so one shared instance serves every use.
        /// </summary>
        public static readonly EdgeKey Cmp = new EdgeKey();
        public bool Equals(long a, long b) => a == b;
        /// <summary>
        /// All 64 bits are mixed before truncating to 32, so keys that differ only in their high
        /// half still spread across buckets.
        /// </summary>
        public int GetHashCode(long x)
        {
            unchecked
            {
                ulong v = (ulong)x; v = (v ^ (v >> 30)) * 0xbf58476d1ce4e5b9UL;
                v = (v ^ (v >> 27)) * 0x94d049bb133111ebUL; v ^= v >> 31;
                return (int)v;
            }
        }
    }
}
