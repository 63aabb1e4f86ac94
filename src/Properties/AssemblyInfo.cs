using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WinImage;

// The assembly's attributes come from CMy (CMy.cs); AboutD reads them.
[assembly: AssemblyTitle(CMy.Title)]
[assembly: AssemblyDescription(CMy.Description)]
[assembly: AssemblyConfiguration(CMy.Configuration)]
[assembly: AssemblyCompany(CMy.Company)]
[assembly: AssemblyProduct(CMy.Product)]
[assembly: AssemblyCopyright(CMy.Copyright)]
[assembly: AssemblyTrademark(CMy.Trademark)]
[assembly: AssemblyCulture(CMy.Culture)]
[assembly: ComVisible(false)]
[assembly: Guid(CMy.Guid)]
[assembly: AssemblyVersion(CMy.Version)]
[assembly: AssemblyFileVersion(CMy.Version)]
[assembly: InternalsVisibleTo("WinImage.Tests")]
