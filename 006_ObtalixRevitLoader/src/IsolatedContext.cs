using System;
using System.IO;
using System.Reflection;

namespace Obtalix.Revit.Loader;

/// <summary>
/// One <see cref="ObtalixLoadContext"/> for the whole add-in: every type the loader creates goes
/// through here, so the add-in's own assemblies get loaded once.
/// </summary>
internal static class IsolatedContext
{
    private const string AppAssemblyName = "Obtalix.Revit.App.dll";
    private static readonly object Gate = new();
    private static Assembly? _appAssembly;

    /// <summary>The add-in's own Obtalix.Revit.App.dll, loaded in isolation on first access.</summary>
    public static Assembly AppAssembly
    {
        get
        {
            // Double-checked lock: the fast path skips the lock once loaded, and the second check
            // stops two threads from each creating a context.
            if (_appAssembly is not null) return _appAssembly;
            lock (Gate)
            {
                if (_appAssembly is not null) return _appAssembly;
                // Found from the loader's own location, so App must sit next to the loader DLL, in
                // the same folder that AppUpdate swaps.
                var loaderDir = Path.GetDirectoryName(typeof(IsolatedContext).Assembly.Location)
                                ?? throw new InvalidOperationException("Cannot locate the loader directory.");
                var appPath = Path.Combine(loaderDir, "App", AppAssemblyName);
                if (!File.Exists(appPath))
                    throw new FileNotFoundException(
                        "ไม่พบไฟล์ add-in หลักที่ควรอยู่ในโฟลเดอร์ App:\n" + appPath, appPath);
                // The context is created only once and never unloaded, so every type comes from
                // the same copy of the assembly.
                var context = new ObtalixLoadContext(appPath);
                _appAssembly = context.LoadFromAssemblyPath(appPath);
                return _appAssembly;
            }
        }
    }

    public static object CreateInstance(string fullTypeName)
    {
        // With throwOnError true, GetType throws on an unknown name before the null check is
        // reached.
        var type = AppAssembly.GetType(fullTypeName, throwOnError: true)
                   ?? throw new TypeLoadException("ไม่พบชนิด " + fullTypeName + " ใน Obtalix.Revit.App.dll");
        // Needs a public parameterless constructor; other constructors make Activator throw.
        return Activator.CreateInstance(type)
               ?? throw new InvalidOperationException("สร้างอินสแตนซ์ของ " + fullTypeName + " ไม่ได้");
    }
}
