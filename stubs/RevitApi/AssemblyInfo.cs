// Stand-in for the host program's API: not the real product. What the stand-in offers beyond the
// host's documented API (building a model, raising the host's events, reading what the add-in did)
// is internal and reaches only the example host and the tests, not the add-in.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ExampleHost")]
[assembly: InternalsVisibleTo("Valbevel.RalraVia.Tests")]
