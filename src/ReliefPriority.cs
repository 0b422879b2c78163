/*
 * Registers the Relief category's ribbon icon and one-letter symbol before loading proceeds.
 */
using Grasshopper.Instances;
using Grasshopper.Kernel;

namespace ReliefTexture
{
    public class ReliefPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad() {
            ComponentServer.AddCategoryIcon("Relief", Icons.Tab);
            ComponentServer.AddCategorySymbolName("Relief", 'R');
            return GH_LoadingInstruction.Proceed;
        }
    }
}
