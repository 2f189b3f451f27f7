// Stand-in for RhinoCommon: namespaces that the project names in a `using` but takes no type from.
// Each holds one internal placeholder type so that the directives resolve.
namespace Rhino.FileIO
{
    internal static class Placeholder { }
}

namespace Rhino.Collections
{
    internal static class Placeholder { }
}

namespace Rhino.UI
{
    internal static class Placeholder { }
}

namespace Rhino.Display
{
    internal static class Placeholder { }
}
