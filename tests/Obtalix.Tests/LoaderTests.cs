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
        Assert.False(Directory.Exists(Path.Combine(loaderDir, "App")));
        var host = new UIControlledApplication();

        var result = new LoaderApplication().OnStartup(host);

        Assert.Equal(Result.Failed, result);
        Assert.DoesNotContain("OBTALIX", host.Tabs);
    }
}
