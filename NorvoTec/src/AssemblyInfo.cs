using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("NorvoTec")]
[assembly: AssemblyDescription("SolteLio")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("GalneFen")]
[assembly: AssemblyProduct("GalneFen")]
[assembly: AssemblyCopyright("Copyright © Renvomex 2020")]
[assembly: AssemblyTrademark("GalneFen")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("b8458141-1086-4420-8321-a911f43c6c08")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("1.0.4.0")]
[assembly: AssemblyFileVersion("1.0.4.0")]
