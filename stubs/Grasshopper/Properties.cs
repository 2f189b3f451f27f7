// Stand-in for Grasshopper: its host plumbing is open to the host example and the tests.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("GrasshopperHost")]
[assembly: InternalsVisibleTo("NorraNix.Tests")]
