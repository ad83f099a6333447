using System.Runtime.CompilerServices;

// The table generator (tools/MakeTables) builds the built-in data files through the library's own
// internal classes and their Save methods.
[assembly: InternalsVisibleTo("MakeTables")]
