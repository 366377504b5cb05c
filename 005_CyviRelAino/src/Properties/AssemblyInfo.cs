using System.Runtime.CompilerServices;

// The quota gate and the rate-limit router are internal; the area's tests reach them directly.
[assembly: InternalsVisibleTo("Aino.Tests")]
