using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Online;
using Obtalix.Revit.App;
using Obtalix.Revit.App.Commands;
using Obtalix.Revit.App.Online;
using Obtalix.Website.StandIn;
using Xunit;
using static Obtalix.Tests.StandInModel;

namespace Obtalix.Tests;

/// <summary>The user's folders of the test run, its own: set before any test reads them.</summary>
internal static class UserFolders
{
    // The add-in keeps online.json under the user's config folder and its downloads under the
    // local data folder, which .NET off Windows reads from XDG_CONFIG_HOME and XDG_DATA_HOME.
    [ModuleInitializer]
    internal static void Set()
    {
        // `CreateTempSubdirectory` adds a random suffix, so runs never share a root.
        var root = Directory.CreateTempSubdirectory("obtalix-user").FullName;
        foreach (var (name, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(root, folder)).FullName);
    }
}

/// <summary>The tests that start the stand-in write the one settings file, so they run one at a time, on one stand-in.</summary>
[CollectionDefinition(Name)]
public sealed class WebsiteCollection : ICollectionFixture<WebsiteFixture>
{
    public const string Name = "Website";
}

/// <summary>The stand-in website, reached the add-in's own way: its <c>baseUrl</c> setting.</summary>
public sealed class WebsiteFixture : IDisposable
{
    /// <summary>
    /// A field initializer runs before the constructor body, so this captures any settings file
    /// from before the fixture overwrote it; null means there was none, and `Dispose` then deletes
    /// the file instead of restoring it.
    /// </summary>
    private readonly string? _setting = File.Exists(OnlineServices.SettingsFile) ? File.ReadAllText(OnlineServices.SettingsFile) : null;

    public WebsiteFixture()
    {
        // These two families, one in a `Doors` subfolder, are what the library test expects to
        // list.
        Rfa("Door-Single", BuiltInCategory.OST_Doors, folder: Path.Combine(Families, "Doors"));
        Rfa("Chair", BuiltInCategory.OST_Furniture, folder: Families);
        // The single account's email, password and name are the ones the `SignIn` helper and the
        // first test use.
        Site = new StandInWebsite([new StandInAccount("somchai@example.com", "right-password", "Somchai")], Families);
        var address = Site.Start();
        // The fresh config folder starts empty, so the settings folder must exist before the
        // write.
        Directory.CreateDirectory(Path.GetDirectoryName(OnlineServices.SettingsFile)!);
        // With `$$`, single braces stay literal JSON and only `{{address}}` is filled in.
        File.WriteAllText(OnlineServices.SettingsFile, $$"""{"baseUrl": "{{address}}"}""");
    }

    public string Families { get; } = Directory.CreateTempSubdirectory("obtalix-families").FullName;

    public StandInWebsite Site { get; }

    public void Dispose()
    {
        Site.Dispose();
        if (_setting is null) File.Delete(OnlineServices.SettingsFile);
        else File.WriteAllText(OnlineServices.SettingsFile, _setting);
        Directory.Delete(Families, recursive: true);
    }
}

[Collection(WebsiteCollection.Name)]
public sealed class WebsiteTests
{
    /// <summary>
    /// Keeps tokens only in memory; after `Clear`, or before any `Save`, `Held` is null, and `Read`
    /// returns that null.
    /// </summary>
    private sealed class Tokens : ITokenStore
    {
        public StoredAccount? Held { get; private set; }
        public StoredAccount Read() => Held!;
        public void Save(StoredAccount account) => Held = account;
        public void Clear() => Held = null;
    }

    /// <summary>
    /// Each call builds its own store and session, so one sign-in's tokens never carry into the
    /// next; `Refusal` is null on success.
    /// </summary>
    private static async Task<(AccountSession Session, Tokens Tokens, string? Refusal)> SignIn(string password)
    {
        var tokens = new Tokens();
        var session = new AccountSession(OnlineServices.Api(), tokens, new DeviceInfo("PC-1", "2026", "1.0.0"), OnlineServices.Website());
        var refusal = await session.SignInWithPasswordAsync("somchai@example.com", password);
        return (session, tokens, refusal);
    }

    [Fact]
    public async Task SignInWithTheRightPasswordConnectsAndAWrongOneIsRefused()
    {
        var (session, _, refusal) = await SignIn("right-password");
        Assert.Null(refusal);
        Assert.Equal(AccountState.Connected, session.State);
        Assert.Equal("Somchai", session.Account!.Name);

        var (wrong, tokens, why) = await SignIn("wrong-password");
        Assert.NotNull(why);
        Assert.Equal(AccountState.NotConnected, wrong.State);
        // A refused sign-in saved nothing, so the new store stays empty.
        Assert.Null(tokens.Held);
    }

    [Fact]
    public async Task FamilyLibraryListsTheWebsitesFamiliesAndLoadsTheTickedOnesIntoTheModel()
    {
        var (_, tokens, _) = await SignIn("right-password");
        var api = OnlineServices.Api();
        // Revit's API turn and its open model, where the App's own family model reads and loads.
        RevitTask.Initialize();
        var document = new UIApplication().ActiveUIDocument!.Document;
        // The token delegate reads `Held` on each call, so it returns whatever the store holds at
        // that moment.
        var library = new FamilyLibrarySession(api, () => tokens.Held?.Token, new FamilyFileStore(api, OnlineServices.Website()),
            new OnlineCommand.RevitFamilyModel());

        await library.RefreshAsync();
        // Ticking every visible family makes both load into the open model.
        foreach (var family in library.Visible) library.ToggleSelected(family.Id);
        await library.LoadSelectedAsync();

        Assert.Equal(LibraryState.Ready, library.State);
        Assert.Equal(["Chair", "Door-Single"], library.Visible.Select(f => f.Name).Order());
        Assert.Contains(library.Catalog.Categories, c => c.Name == "Doors");
        Assert.Null(library.Message);
        Assert.Equal(["Chair", "Door-Single"], All<Family>(document).Select(f => f.Name).Order());
        Assert.All(library.Visible, f => Assert.Equal(FamilyInModel.Current, library.StatusOf(f)));
    }

    [Fact]
    public async Task RefusedLicenceHoldsNoTicketAndWithSignInRequiredDoesNotAllow()
    {
        var (_, tokens, _) = await SignIn("right-password");
        // The sign-in is required and the account has a token, so the result turns on the licence
        // itself.
        var license = new LicenseSession(OnlineServices.Api(), () => tokens.Held?.Token, () => tokens.Held?.Account.Email,
            new LicenseFileStore(), LicenseKeys.PublicKeyPem, null, requireSignIn: true);

        await license.RefreshAsync();
        var verdict = license.Check();

        // With no ticket held, `Check` refuses and gives `NoLicense` as the reason.
        Assert.Null(license.Ticket);
        Assert.False(verdict.Allowed);
        Assert.Equal(LockReason.NoLicense, verdict.Reason);
    }
}
