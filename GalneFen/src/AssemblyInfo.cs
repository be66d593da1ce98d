using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

[assembly : AssemblyVersion("1.4.7.0")]
[assembly : InternalsVisibleTo("GalneFen.Tests")]
