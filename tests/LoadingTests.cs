/*
 * Loads the plugin assembly through ComponentServer, as Grasshopper does, and checks the assembly
 * info and the Relief category's icon and symbol. It also checks that exactly thirteen components,
 * each with an icon and a distinct guid, fall into the Texture, Fields, Ops and Fabrication
 * subcategories.
 */
using System.Linq;
using Grasshopper.Instances;
using Grasshopper.Kernel;
using Xunit;

namespace ReliefTexture.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void HostLoadsInfoPriorityAndThirteenComponentsUnderTheReliefTab()
        {
            var info = ComponentServer.LoadAssembly(typeof(ReliefInfo).Assembly.Location);

            Assert.Equal("Relief Texture", info.Name);
            Assert.Equal("1.0.0", info.Version);
            Assert.Equal("TorneLin inc.", info.AuthorName);
            Assert.NotNull(ComponentServer.GetCategoryIcon("Relief"));
            Assert.Equal('R', ComponentServer.GetCategorySymbolName("Relief"));
            // The server holds proxies for every loaded assembly, so only this plugin's proxies
            // are kept.
            var comps = ComponentServer.ObjectProxies.Where(p => p.GetType().Assembly == typeof(ReliefInfo).Assembly).ToList();
            Assert.Equal(13, comps.Count);
            Assert.All(comps, c => Assert.Equal("Relief", c.Category));
            Assert.All(comps, c => Assert.NotNull(c.Icon_24x24));
            // The distinct count equals the total, so no two components share a guid.
            Assert.Equal(13, comps.Select(c => c.ComponentGuid).Distinct().Count());
            // Names are sorted within each subcategory so that registration order does not matter.
            var bySub = comps.GroupBy(c => c.SubCategory).ToDictionary(g => g.Key, g => g.Select(c => c.Name).OrderBy(n => n).ToArray());
            Assert.Equal(new[] { "Relief Apply", "Relief Texture" }, bySub["Texture"]);
            Assert.Equal(new[] { "Image Field", "Pattern Field", "Phyllotaxis Field", "Reaction-Diffusion Field", "Text Field" }, bySub["Fields"]);
            Assert.Equal(new[] { "Field Blend", "Field Mask", "Field Remap" }, bySub["Ops"]);
            Assert.Equal(new[] { "Bake Heightmap", "Print Check", "Volume Lattice" }, bySub["Fabrication"]);
            // EmitObject creates a fresh instance from the guid, and it must have the Apply type.
            Assert.IsType<ApplyComponent>(ComponentServer.EmitObject(new ApplyComponent().ComponentGuid));
        }
    }
}
