using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace MideVio.Tests;

/// <summary>
/// Loads the test-only PresentationCore stand-in (tests/PresentationCoreTypes) when reflection
/// asks for WPF's (types, PNG encoding), which does not load on Linux.
/// </summary>
internal static class WpfTypes
{
    [ModuleInitializer]
    internal static void Init() => AssemblyLoadContext.Default.Resolving += (context, name) =>
    {
        var path = Path.Combine(AppContext.BaseDirectory, "wpf-types", name.Name + ".dll");
        return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
    };
}
