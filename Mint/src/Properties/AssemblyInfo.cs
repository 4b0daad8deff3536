using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Mint.Tests")]
[assembly: InternalsVisibleTo("Examples")]
