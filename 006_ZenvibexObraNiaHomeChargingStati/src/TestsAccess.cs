// The station's classes are internal; the tests drive them as the program joins them.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Zenvibex.ObraNia.Tests")]
