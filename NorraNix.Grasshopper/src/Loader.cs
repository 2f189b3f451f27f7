/*
 * Calls Extensions.Eq and reads ComputeServer.WebAddress, discarding both results, before letting
 * Grasshopper proceed with loading.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Compute;
using NorraNix.Shared;

namespace NorraNix
{
    public class Loader : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            Extensions.Eq("a", "b");
            _ = ComputeServer.WebAddress;
            return GH_LoadingInstruction.Proceed;
        }
    }
}
