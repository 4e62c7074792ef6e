/*
 * Drives the add-in's online features end to end against the website the WebsiteCollection fixture
 * shares. The features are release updates (signature check, staging, Loader swap and rollback),
 * course progress, video file download, and AI credit. Each test first sets the site's content
 * through website.Site, then signs in to get a token that the sessions read through a delegate.
 * The update test copies a real Loader and App into a temporary folder and starts the Loader
 * through its own load context, so the swap and rollback happen on disk.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Autodesk.Revit.UI;
using Obtalix.Core.Online;
using Obtalix.Revit.App.Online;
using Obtalix.Revit.Loader;
using Obtalix.Website.StandIn;
using Xunit;

namespace Obtalix.Tests;

/// <summary>The online jobs, through the add-in's own sessions, against the stand-in website its setting names.</summary>
[Collection(WebsiteCollection.Name)]
public sealed class OnlineJobTests(WebsiteFixture website)
{
    /// <summary>
    /// An IPurchaseModel that only records the items it is asked to open. FamilyNamesAsync reports
    /// no families, and LoadFilesAsync throws, so any path that tries to load families fails the
    /// test.
    /// </summary>
    private sealed class Model : IPurchaseModel
    {
        public List<LibraryItem> Opened { get; } = [];
        public Task<IReadOnlySet<string>> FamilyNamesAsync() => Task.FromResult<IReadOnlySet<string>>(new HashSet<string>());
        public Task<FamilyLoadResult> LoadFilesAsync(IReadOnlyList<LibraryItem> families, bool place) => throw new InvalidOperationException();
        public Task OpenAsync(LibraryItem item)
        {
            Opened.Add(item);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every test signs in with the same account and device; the sessions send the Token from the
    /// login result's Value.
    /// </summary>
    private static async Task<string> SignIn() =>
        (await OnlineServices.Api().LoginAsync("somchai@example.com", "right-password", new DeviceInfo("PC-1", "2026", "1.0.0"))).Value!.Token;

    /// <summary>One start of the Loader installed in <paramref name="folder"/>, loaded apart as Revit loads an add-in.</summary>
    private static Result Start(string folder)
    {
        // Each call loads the Loader into a new AssemblyLoadContext from the given folder, so its
        // types are separate from the LoaderApplication the test assembly references. The type is
        // found by its full name and run through IExternalApplication.
        var loader = new AssemblyLoadContext(null).LoadFromAssemblyPath(Path.Combine(folder, "Obtalix.Revit.Loader.dll"));
        var start = (IExternalApplication)Activator.CreateInstance(loader.GetType(typeof(LoaderApplication).FullName!)!)!;
        return start.OnStartup(new UIControlledApplication());
    }

    [Fact]
    public async Task AReleaseIsFoundDownloadedAndCheckedStagedAsAppNextThenSwappedInAndRolledBackAfterAFailedStart()
    {
        // The Loader as installed, the built App beside it in App/; its first start writes its contract.
        var folder = Directory.CreateTempSubdirectory("obtalix-loader").FullName;
        var built = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        var root = built;
        while (!File.Exists(Path.Combine(root.FullName, "Obtalix.sln"))) root = root.Parent!;
        // The install layout the Loader expects: the App's build output copied into App/ and the
        // Loader dll beside it.
        Directory.CreateDirectory(Path.Combine(folder, "App"));
        foreach (var file in Directory.GetFiles(Path.Combine(root.FullName, "007_ObtalixRevitApp", "bin", built.Parent!.Name, "net10.0-windows")))
            File.Copy(file, Path.Combine(folder, "App", Path.GetFileName(file)));
        File.Copy(typeof(LoaderApplication).Assembly.Location, Path.Combine(folder, "Obtalix.Revit.Loader.dll"));
        // The first start's result is not checked; it is run only for what it writes into the
        // folder.
        Start(folder);

        // The release on the website: a package whose App does not start, signed, but not with the maker's key.
        var package = new MemoryStream();
        // The package holds an Obtalix.Revit.App.dll whose content is just text, so the swapped-in
        // App cannot start. NEW.txt is a marker that tells this App folder from the copied build.
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var name in new[] { "Obtalix.Revit.App.dll", "NEW.txt" })
                using (var entry = new StreamWriter(zip.CreateEntry(name).Open())) entry.Write("9.0.0");
        // A freshly generated ECDsa key signs the package, so the signature is well formed but
        // comes from a key the installer does not accept.
        using var notTheMakers = ECDsa.Create();
        website.Site.SetRelease(new StandInRelease("9.0.0", ["ผนังเร็วขึ้น"], package.ToArray(),
            Convert.ToBase64String(notTheMakers.SignData(package.ToArray(), HashAlgorithmName.SHA256))));

        // The App's own installer and update session, loaded from App/ as the Loader loads them.
        var appDll = Path.Combine(folder, "App", "Obtalix.Revit.App.dll");
        // The App is loaded through ObtalixLoadContext, and Obtalix.Core is then resolved in that
        // same context, so UpdateSession is the App's copy and can take the App's installer.
        var app = new ObtalixLoadContext(appDll).LoadFromAssemblyPath(appDll);
        var session = AssemblyLoadContext.GetLoadContext(app)!.LoadFromAssemblyName(new AssemblyName("Obtalix.Core")).GetType("Obtalix.Core.Online.UpdateSession")!;
        var token = await SignIn();
        // These objects are used through dynamic because their types belong to the App's load
        // context, not to the assemblies the test is compiled against.
        dynamic api = app.GetType("Obtalix.Revit.App.Online.OnlineServices")!.GetMethod("Api")!.Invoke(null, null)!;
        dynamic installer = Activator.CreateInstance(app.GetType("Obtalix.Revit.App.Online.ReleaseInstaller")!, [api, OnlineServices.Website()])!;
        dynamic update = Activator.CreateInstance(session, [installer, (Func<string?>)(() => token)])!;
        dynamic release = (await api.LatestReleaseAsync(token)).Value;

        // The session downloads it and checks it: the stand-in can't sign with the maker's release key, so it is refused.
        await update.InstallAsync(release);
        Assert.Equal(("Failed", "ลายเซ็นของไฟล์ไม่ถูกต้อง — ไม่ได้ติดตั้ง"), ((string)update.Step.ToString(), (string)update.Message));
        Assert.False(Directory.Exists(Path.Combine(folder, "App.next")));
        // The installer's own stage step, given the package, stages it for the Loader.
        string downloaded = await installer.DownloadAsync(token, release, null, CancellationToken.None);
        Assert.Equal("Staged", (await installer.StageAsync(downloaded, release)).ToString());
        // The READY file in App.next holds the release version, which marks the stage for the next
        // Loader start.
        Assert.Equal("9.0.0", File.ReadAllText(Path.Combine(folder, "App.next", "READY")));

        // The next start swaps it in, fails, and marks the rollback that the following start carries out.
        Assert.Equal(Result.Failed, Start(folder));
        Assert.True(File.Exists(Path.Combine(folder, "App", "NEW.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "ROLLBACK")));
        // The following start acts on ROLLBACK: the failed App moves to App.failed and the copied
        // build is back in App without NEW.txt.
        Start(folder);
        Assert.True(File.Exists(Path.Combine(folder, "App.failed", "NEW.txt")));
        Assert.True(File.Exists(appDll) && !File.Exists(Path.Combine(folder, "App", "NEW.txt")));
        // A fresh UpdateSession's Message names 9.0.0, so the failed release is still reported
        // after the rollback.
        Assert.Contains("9.0.0", (string)((dynamic)Activator.CreateInstance(session, [installer, (Func<string?>)(() => token)])!).Message);
    }

    [Fact]
    public async Task ACourseOutlineIsReadAndALessonMarkedDoneShowsInTheNextOutline()
    {
        // Course 5 holds one section with lessons 51 and 52, in that order.
        website.Site.SetCourse(new StandInCourse(5, "Revit พื้นฐาน", [new StandInSection("เริ่มต้น", [new StandInLesson(51, "หน้าจอ"), new StandInLesson(52, "ผนัง")])]));
        var token = await SignIn();
        var courses = new CoursesSession(OnlineServices.Api(), () => token, OnlineServices.Website());
        await courses.RefreshAsync();
        var course = courses.Courses.Single(c => c.Id == 5);

        // OpenAsync returns a pair; only the player is used here.
        var (player, _) = await CoursePlayer.OpenAsync(OnlineServices.Api(), () => token, course.Id, null);
        Assert.Equal(["หน้าจอ", "ผนัง"], player!.Ordered.Select(l => l.Title));
        // MarkDoneAsync returns null when it succeeds; it marks the current lesson, which is 51,
        // the first in order.
        Assert.Null(await player.MarkDoneAsync());
        var (next, _) = await CoursePlayer.OpenAsync(OnlineServices.Api(), () => token, course.Id, null);
        // A fresh player shows the progress kept on the website: 51 is done and the current lesson
        // moves on to 52.
        Assert.True(next!.IsDone(51));
        Assert.Equal(52, next.Current.Id);

        // The lesson's page opens through the website's sign-in for the browser.
        var lesson = new Uri(course.ResumeUrl);
        // LessonPageAsync turns the lesson address into another address on the same host and port,
        // and sets no WebLoginRefusal.
        var page = await courses.LessonPageAsync(lesson);
        Assert.Null(courses.WebLoginRefusal);
        Assert.NotEqual(lesson, page);
        Assert.Equal(lesson.Authority, page.Authority);
    }

    [Fact]
    public async Task AVideoFoundBySearchHasItsFileDownloaded()
    {
        // Two videos; only video 7's title holds "sweep", and video 8 has no files.
        website.Site.SetVideo(new StandInVideo(7, "Wall sweep basics", "Revit", [new StandInFile(71, "sweep-house.rvt", Encoding.UTF8.GetBytes("model bytes"))]));
        website.Site.SetVideo(new StandInVideo(8, "Layouts", "AutoCAD", []));
        var token = await SignIn();
        var api = OnlineServices.Api();
        var model = new Model();
        var videos = new VideosSession(api, () => token, new VideoFileStore(api, OnlineServices.Website()), model, OnlineServices.Website());

        await videos.SearchAsync("sweep");
        // Assert.Single on the results checks that the search leaves video 8 out.
        await videos.OpenAsync(Assert.Single(videos.Results).Id);
        await videos.LoadFileAsync(Assert.Single(videos.Detail.Files));

        Assert.Null(videos.Message);
        // The downloaded file reaches the model's OpenAsync, and its Path holds exactly the bytes
        // the website serves.
        Assert.Equal("model bytes", File.ReadAllText(Assert.Single(model.Opened).Path));
    }

    [Fact]
    public async Task TheAiCreditReadsUnpaidAndARunIsRefusedForWantOfCredit()
    {
        var token = await SignIn();
        // The AI client is built from the website address, an app version string and the token
        // delegate.
        var ai = new HttpAiCredit(OnlineServices.Website(), "1.0.0", () => token);

        var balance = await ai.BalanceAsync(CancellationToken.None);
        var run = await ai.RunAsync("boq.classify", new JsonObject(), CancellationToken.None);

        // The signed-in account has no credit, so RunAsync fails with NoCredit and still reports
        // the zero balance with it.
        Assert.Equal(0, balance.Value!.Total);
        Assert.Equal(AiFailure.NoCredit, run.Failure);
        Assert.Equal(0, run.Balance!.Total);
    }
}
