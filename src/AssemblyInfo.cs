using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SolleTor.Tests")]
