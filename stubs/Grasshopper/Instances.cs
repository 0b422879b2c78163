// Stand-in for Grasshopper, written from the plug-in's calls: the component server, which loads
// plug-in assemblies and keeps the category icons and symbols.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;

namespace Grasshopper.Instances
{
    public static class ComponentServer
    {
        static readonly Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>();
        static readonly Dictionary<string, char> symbols = new Dictionary<string, char>();
        public static void AddCategoryIcon(string category, Bitmap icon) => icons[category] = icon;
        public static void AddCategorySymbolName(string category, char symbol) => symbols[category] = symbol;
        public static Bitmap GetCategoryIcon(string category) => icons.TryGetValue(category, out var b) ? b : null;
        public static char GetCategorySymbolName(string category) => symbols.TryGetValue(category, out var c) ? c : '\0';

        /// <summary>One instance of every loaded component, for its name, icon and place.</summary>
        public static List<GH_DocumentObject> ObjectProxies { get; } = new List<GH_DocumentObject>();

        /// <summary>Loads a plug-in: reads its GH_AssemblyInfo, runs each GH_AssemblyPriority,
        /// then creates each public component type. Null when the assembly is no plug-in or a
        /// priority aborts the load.</summary>
        public static GH_AssemblyInfo LoadAssembly(string path)
        {
            var types = Assembly.LoadFrom(path).GetExportedTypes().Where(t => !t.IsAbstract).ToArray();
            var infoType = types.FirstOrDefault(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t));
            if (infoType == null) return null;
            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                if (((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad() == GH_LoadingInstruction.Abort) return null;
            var info = (GH_AssemblyInfo)Activator.CreateInstance(infoType);
            foreach (var t in types.Where(t => typeof(GH_Component).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
                ObjectProxies.Add((GH_DocumentObject)Activator.CreateInstance(t));
            return info;
        }

        /// <summary>A new instance of the loaded object with that GUID.</summary>
        public static GH_DocumentObject EmitObject(Guid id)
        {
            var proxy = ObjectProxies.FirstOrDefault(p => p.ComponentGuid == id);
            return proxy == null ? null : (GH_DocumentObject)Activator.CreateInstance(proxy.GetType());
        }
    }
}
