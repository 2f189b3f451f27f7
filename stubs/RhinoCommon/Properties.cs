// Stand-in for RhinoCommon: its host plumbing is open to the host examples, the Grasshopper
// stand-in and the tests.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Grasshopper")]
[assembly: InternalsVisibleTo("RhinoHost")]
[assembly: InternalsVisibleTo("GrasshopperHost")]
[assembly: InternalsVisibleTo("NorraNix.Tests")]
