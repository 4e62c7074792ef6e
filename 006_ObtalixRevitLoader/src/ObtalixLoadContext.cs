using System;
using System.Reflection;
using System.Runtime.Loader;

namespace Obtalix.Revit.Loader;

/// <summary>
/// Isolates the Obtalix.Revit.App assembly and every DLL of its <c>deps.json</c> from the
/// process's default load context, which is where Revit's own DLLs live: any two add-ins that
/// ship the same NuGet package at different versions otherwise stomp on each other. Assemblies
/// the resolver does not find here fall through to the default context, so Revit's own
/// (RevitAPI, RevitAPIUI and the like) resolve against Revit's copies.
/// </summary>
internal sealed class ObtalixLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;

    public ObtalixLoadContext(string mainAssemblyPath)
        : base("ObtalixLoadContext", isCollectible: false)
    {
        _resolver = new AssemblyDependencyResolver(mainAssemblyPath);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // The resolver reads the deps.json next to the main assembly, so only the DLLs listed
        // there load into this context.
        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        // Returning null hands the name to the default context, which is how Revit's own API
        // assemblies get resolved.
        return path is not null ? LoadFromAssemblyPath(path) : null;
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // IntPtr.Zero lets the runtime fall back to its default native library search.
        return path is not null ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
    }
}
