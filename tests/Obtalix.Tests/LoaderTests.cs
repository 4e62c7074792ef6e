/*
 * Checks the Loader add-in from two sides. OnStartup must fail and add no OBTALIX tab when no App
 * folder sits beside the Loader assembly. Every concrete ProxyCommand subclass must name a type in
 * the built App assembly that implements IExternalCommand and has a parameterless constructor.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using Obtalix.Revit.Loader;
using Xunit;

namespace Obtalix.Tests;

public class LoaderTests
{
    [Fact]
    public void StartWithoutAppFolderFailsAndLeavesNoTab()
    {
        var loaderDir = Path.GetDirectoryName(typeof(LoaderApplication).Assembly.Location)!;
        // The first test relies on the Loader's own build output having no App folder; if one
        // exists, a failed start can't be expected.
        Assert.False(Directory.Exists(Path.Combine(loaderDir, "App")));
        var host = new UIControlledApplication();

        var result = new LoaderApplication().OnStartup(host);

        Assert.Equal(Result.Failed, result);
        Assert.DoesNotContain("OBTALIX", host.Tabs);
    }
}

public class LoaderJoinTests
{
    [Fact]
    public void EveryProxyFindsItsCommandInTheIsolatedApp()
    {
        // The App as built beside its deps.json, loaded the way IsolatedContext loads it.
        var testDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        var root = testDir;
        while (!File.Exists(Path.Combine(root.FullName, "Obtalix.sln"))) root = root.Parent!;
        var appPath = Path.Combine(root.FullName, "007_ObtalixRevitApp", "bin", testDir.Parent!.Name,
            "net10.0-windows", "Obtalix.Revit.App.dll");
        var app = new ObtalixLoadContext(appPath).LoadFromAssemblyPath(appPath);

        var proxies = typeof(ProxyCommand).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(ProxyCommand)) && !t.IsAbstract).ToList();
        // The count is pinned, so adding or removing a proxy makes this test fail until the number
        // is updated.
        Assert.Equal(87, proxies.Count);
        foreach (var proxy in proxies)
        {
            // CommandTypeName is a non-public instance property, so each proxy is created with its
            // parameterless constructor just to read the name.
            var name = (string)proxy.GetProperty("CommandTypeName", BindingFlags.NonPublic | BindingFlags.Instance)!
                .GetValue(Activator.CreateInstance(proxy))!;
            // With throwOnError, a name the App lacks fails the test at the type lookup instead of
            // yielding null.
            var command = app.GetType(name, throwOnError: true)!;
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(command), name);
            Assert.NotNull(command.GetConstructor(Type.EmptyTypes));
        }
    }
}
