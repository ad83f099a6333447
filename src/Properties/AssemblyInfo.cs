using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("BelneLia.TorroRex.AfamData.Tests")]
[assembly: InternalsVisibleTo("MakeTables")]
