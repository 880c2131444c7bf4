using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("TorvaVex.Tests")]
