// Plays Grasshopper's part: loads the plug-in from its file as the host does, lists its
// components, then wires and solves one definition in a document and prints what a user sees.
using System;
using System.IO;
using System.Linq;
using Grasshopper.Instances;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

/// <summary>
/// Loads ReliefTexture.dll through ComponentServer and prints its description and its components,
/// grouped by tab and then by sub-tab. It then builds one document: a surface parameter and a
/// pattern field feed Relief Apply, whose mesh feeds Print Check, while the same field also feeds
/// Bake Heightmap. Emit creates each component by its display name, Set fills an input by name, and
/// Wire connects an input to another object. All five objects are added before a single
/// NewSolution(true) solves them. Afterwards each component's runtime messages are printed and its
/// first output items are read with Out. Returns 1 when the file is not a plug-in, otherwise 0 once
/// everything is printed.
/// </summary>
static class Program
{
    /// <summary>
    /// Finds the proxy whose Name matches exactly and emits a new instance from its ComponentGuid.
    /// First throws InvalidOperationException when no component has that name, so a renamed
    /// component stops the run here.
    /// </summary>
    static GH_Component Emit(string name)
        => (GH_Component)ComponentServer.EmitObject(ComponentServer.ObjectProxies.First(p => p.Name == name).ComponentGuid);

    /// <summary>
    /// Persistent data is what an input uses only while it has no wires, since CollectData falls
    /// back to it when the sources list is empty.
    /// </summary>
    static void Set(GH_Component c, string input, object value) => c.Params.Input.First(p => p.Name == input).SetPersistentData(value);

    /// <summary>
    /// A component source is wired through its output at the given index, while any other object,
    /// such as the surface parameter, is taken as the parameter itself.
    /// </summary>
    static void Wire(GH_Component to, string input, GH_DocumentObject from, int output = 0)
        => to.Params.Input.First(p => p.Name == input).AddSource(from is GH_Component c ? c.Params.Output[output] : (IGH_Param)from);

    /// <summary>
    /// Reads only the first item of the output and casts it to GH_Goo&lt;T&gt;. An empty output
    /// throws ArgumentOutOfRangeException, and an item of another goo type throws
    /// InvalidCastException.
    /// </summary>
    static T Out<T>(GH_Component c, int output) => ((GH_Goo<T>)c.Params.Output[output].VolatileData[0]).Value;

    static int Main(string[] args)
    {
        // The output folder is the first argument, or else the working directory, made absolute
        // and created if absent so that the heightmap path below can be written.
        string folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        Directory.CreateDirectory(folder);
        // The plug-in is looked for next to the executable, not in the output folder.
        string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReliefTexture.dll");
        var info = ComponentServer.LoadAssembly(plugin);
        if (info == null) { Console.Error.WriteLine("Not a plug-in: " + plugin); return 1; }
        Console.WriteLine($"{info.Name} {info.Version} by {info.AuthorName} ({info.AuthorContact})");
        // GroupBy keeps the order in which each tab first appears among the proxies, and the
        // sub-tab grouping does the same.
        foreach (var tab in ComponentServer.ObjectProxies.GroupBy(p => p.Category))
        {
            Console.WriteLine($"Tab {tab.Key} (symbol '{ComponentServer.GetCategorySymbolName(tab.Key)}')");
            foreach (var sub in tab.GroupBy(p => p.SubCategory))
                Console.WriteLine($"  {sub.Key}: " + string.Join(", ", sub.Select(p => $"{p.Name} [{p.NickName}]")));
        }

        var doc = new GH_Document();
        var surface = new Param_Surface { Name = "Sheet 100 × 60" };
        // The sheet spans 0..100 by 0..60 on the world XY plane, matching the Width 100 and Height
        // 60 given to Bake Heightmap below.
        surface.SetPersistentData(new PlaneSurface(Plane.WorldXY, new Interval(0, 100), new Interval(0, 60)));
        var pattern = Emit("Pattern Field");
        Set(pattern, "Pattern", 0); Set(pattern, "Scale", 8.0);
        var apply = Emit("Relief Apply");
        Wire(apply, "Geometry", surface); Wire(apply, "Field", pattern);
        Set(apply, "Depth", 1.5); Set(apply, "Pierce", 0.3); Set(apply, "Thickness", 1.5);
        var check = Emit("Print Check");
        Wire(check, "Mesh", apply);
        var bake = Emit("Bake Heightmap");
        Wire(bake, "Field", pattern);
        Set(bake, "Width", 100.0); Set(bake, "Height", 60.0);
        Set(bake, "Path", Path.Combine(folder, "heightmap.png")); Set(bake, "16 bit", true);
        // Objects are added with update false, so nothing solves while the graph is half built;
        // NewSolution(true) then expires every object and solves each one after the objects it
        // reads from.
        foreach (var o in new GH_DocumentObject[] { surface, pattern, apply, check, bake }) doc.AddObject(o, false);
        doc.NewSolution(true);

        Console.WriteLine();
        foreach (var c in new[] { pattern, apply, check, bake })
        {
            // Walks every message level, so "none" is printed only when the component has no
            // message at any level.
            var messages = Enum.GetValues(typeof(GH_RuntimeMessageLevel)).Cast<GH_RuntimeMessageLevel>()
                .SelectMany(level => c.RuntimeMessages(level).Select(m => $"{level}: {m}")).ToList();
            Console.WriteLine($"{c.Name} messages: " + (messages.Count == 0 ? "none" : string.Join(" | ", messages)));
        }
        Console.WriteLine("Field: " + pattern.Params.Output[0].VolatileData[0]);
        var mesh = Out<Mesh>(apply, 0);
        Console.WriteLine($"Relief Apply: {mesh.Vertices.Count} vertices, {mesh.Faces.Count} faces");
        // Output indices count in registration order, so 1 here is the second output each
        // component registered, and 2 to 4 on Print Check are its third to fifth.
        Console.WriteLine("Print Check:\n" + Out<string>(check, 1));
        Console.WriteLine($"Volume {Out<double>(check, 2):0.#} · mass {Out<double>(check, 3):0.#} g · cost {Out<double>(check, 4):0.00}");
        Console.WriteLine("Bake Heightmap: " + Out<string>(bake, 1));
        return 0;
    }
}
