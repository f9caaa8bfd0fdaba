using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("ControlGradeDesign")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("ControlGradeDesign")]
[assembly: AssemblyCopyright("Copyright ©  2023")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(false)]
[assembly: Guid("598f3d98-22d3-4443-9002-aa2a3173b275")]
[assembly: AssemblyVersion("1.0.0.0")]
