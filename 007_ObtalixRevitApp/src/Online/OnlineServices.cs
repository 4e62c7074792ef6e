using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Obtalix.Core.Online;
using Serilog;

namespace Obtalix.Revit.App.Online
{
    /// <summary>The one place every panel builds its <see cref="AccountSession"/> and its token store, so the tabs cannot disagree about which website they talk to or where the proof is kept.</summary>
    public static class OnlineServices
    {
        private static AccountSession _session;
        private static FamilyLibrarySession _library;
        private static AddinFamilySession _addinFamilies;
        private static PurchasesSession _purchases;
        private static IPurchaseModel _model;
        private static CourseFiles _courseFiles;
        private static CoursesSession _courses;
        private static VideosSession _videos;
        private static ReleasesSession _releases;
        private static UpdateSession _updates;
        private static LicenseSession _license;

        /// <summary>
        /// The account: who is signed in. One instance for the add-in.
        /// The Revit version is fixed at first use; a session outlives document switches.
        /// </summary>
        public static AccountSession Session(string revitVersion = "")
        {
            // The first call wins: a later revitVersion is ignored, and the session keeps the
            // device it was built with.
            if (_session != null)
            {
                return _session;
            }

            var resolved = OnlineEndpoint.Resolve(ConfiguredWebsite());
            var addin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
            var device = new DeviceInfo(Environment.MachineName, revitVersion, addin);
            _session = new AccountSession(new HttpOnlineApi(resolved, addin), new CredentialTokenStore(resolved), device, resolved);

            // Signing out drops the hosted web view, so the next one is built for the session then running.
            var wasSignedIn = false;
            // wasSignedIn is captured by this handler and carries the previous state. Only a
            // change from signed in to signed out drops the web view. Starting out signed out does
            // not.
            _session.Changed += () =>
            {
                var signedIn = _session.State is AccountState.Connected or AccountState.Offline;
                if (wasSignedIn && _session.State == AccountState.NotConnected)
                {
                    // The call is queued on the WPF dispatcher, because Changed may fire off the
                    // UI thread. Outside a WPF application Current is null and nothing is dropped.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)WebSession.Forget);
                }

                // Offline keeps the sign-in, so losing the connection never drops the web view.
                wasSignedIn = signedIn;
            };

            _session.Changed += () => Log.Information("Online: {State}{Message}", _session.State, _session.Message == null ? string.Empty : " — " + _session.Message);
            // Load runs after both handlers are attached, so the state it restores is logged and
            // tracked like any later change.
            _session.Load();
            Log.Information("Online: website {Website}", resolved);
            return _session;
        }

        /// <summary>
        /// The collection of Revit Family files: the part of the account that moves bytes. One instance, and the seam ([IFamilyModel]) handed in on the first call is the one used after.
        /// </summary>
        public static FamilyLibrarySession Library(IFamilyModel model)
        {
            if (_library != null)
            {
                return _library;
            }

            // Each session builds its own client and token store, but all of them come from the
            // same resolved website. The token read by the library is therefore the one the
            // account session wrote.
            var resolved = OnlineEndpoint.Resolve(ConfiguredWebsite());
            var addin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
            var api = new HttpOnlineApi(resolved, addin);
            var store = new CredentialTokenStore(resolved);
            _library = new FamilyLibrarySession(
                api,
                () => store.Read()?.Token,
                new FamilyFileStore(api, resolved),
                model,
                () => License().Check().Allowed);
            _library.Changed += () =>
            {
                if (_library.Message is { } message)
                {
                    Log.Information("Online library: {State} — {Message}", _library.State, message);
                }
            };
            return _library;
        }

        public static AddinFamilySession AddinFamilies()
        {
            if (_addinFamilies != null)
            {
                return _addinFamilies;
            }

            var resolved = OnlineEndpoint.Resolve(ConfiguredWebsite());
            var addin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
            var api = new HttpOnlineApi(resolved, addin);
            var store = new CredentialTokenStore(resolved);
            _addinFamilies = new AddinFamilySession(api, () => store.Read()?.Token, new AddinFamilyStore(api));
            _addinFamilies.Changed += () =>
            {
                // Messages are logged only once nothing is busy, so progress chatter stays out of
                // the log.
                if (_addinFamilies.Message is { } message && _addinFamilies.Busy == null)
                {
                    Log.Information("Addins Family: {State} - {Message}", _addinFamilies.State, message);
                }
            };
            return _addinFamilies;
        }

        /// <summary>The course files, once a purchase model has been handed in; null before that.</summary>
        public static CourseFiles CourseFiles()
        {
            // This stays null until Purchases or Videos has handed in a model, and is tried again
            // on each call until then. Once built, it is kept.
            return _courseFiles ??= _model is { } model ? new CourseFiles(new CourseFileStore(Api(), Token), model) : null;
        }

        /// <summary>Points the library at another folder, through the purchases when they are already running.</summary>
        public static void ChooseLibraryFolder(string path)
        {
            // When the purchases are running, the change goes through them so their state follows
            // the new folder.
            if (_purchases != null)
            {
                _purchases.ChooseFolder(path);
                return;
            }

            // When they are not, only the setting is written. The next PurchaseFileStore reads it
            // at construction.
            new PurchaseFileStore(Api(), OnlineEndpoint.Resolve(ConfiguredWebsite())).SetLibraryRoot(path);
        }

        /// <summary>
        /// The purchases: what the student owns on the website and whether it is on this computer. One instance; the seam ([IPurchaseModel]) is handed in on the first call, the same
        /// rule the videos use.
        /// </summary>
        public static PurchasesSession Purchases(IPurchaseModel model)
        {
            // The model is kept even when the session already exists. The first non-null model
            // handed in by Purchases or Videos is the one CourseFiles uses.
            _model ??= model;
            if (_purchases != null)
            {
                return _purchases;
            }

            var resolved = OnlineEndpoint.Resolve(ConfiguredWebsite());
            var addin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
            var api = new HttpOnlineApi(resolved, addin);
            var store = new CredentialTokenStore(resolved);
            _purchases = new PurchasesSession(api, () => store.Read()?.Token, new PurchaseFileStore(api, resolved), model);
            _purchases.Changed += () =>
            {
                if (_purchases.Message is { } message)
                {
                    Log.Information("Purchases: {State} — {Message}", _purchases.State, message);
                }
            };
            return _purchases;
        }

        /// <summary>Its Courses window: the courses on offer. One instance.</summary>
        public static CoursesSession Courses()
        {
            if (_courses != null)
            {
                return _courses;
            }

            var resolved = OnlineEndpoint.Resolve(ConfiguredWebsite());
            var addin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
            var store = new CredentialTokenStore(resolved);
            _courses = new CoursesSession(new HttpOnlineApi(resolved, addin), () => store.Read()?.Token, resolved);
            _courses.Changed += () =>
            {
                if (_courses.Message is { } message)
                {
                    Log.Information("Courses: {State} — {Message}", _courses.State, message);
                }
            };
            return _courses;
        }

        /// <summary>The existing window, the one a second tap should look at; no model is needed to ask.</summary>
        public static VideosSession ExistingVideos => _videos;

        /// <summary>
        /// Api, Website and Token build fresh objects and re-read the settings file on every call.
        /// Nothing here is cached.
        /// </summary>
        public static HttpOnlineApi Api() => new(OnlineEndpoint.Resolve(ConfiguredWebsite()),
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?");

        public static Uri Website() => OnlineEndpoint.Resolve(ConfiguredWebsite());

        public static string Token() => new CredentialTokenStore(OnlineEndpoint.Resolve(ConfiguredWebsite())).Read()?.Token;

        /// <summary>Its Videos window. One instance, so the query survives a close.</summary>
        public static VideosSession Videos(IPurchaseModel model)
        {
            _model ??= model;
            if (_videos != null)
            {
                return _videos;
            }

            var resolved = OnlineEndpoint.Resolve(ConfiguredWebsite());
            var addin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
            var api = new HttpOnlineApi(resolved, addin);
            var store = new CredentialTokenStore(resolved);
            _videos = new VideosSession(api, () => store.Read()?.Token, new VideoFileStore(api, resolved), model, resolved);
            _videos.Changed += () =>
            {
                if (_videos.Message is { } message)
                {
                    Log.Information("Videos: {Query} — {Message}", _videos.Query, message);
                }
            };
            return _videos;
        }

        /// <summary>Its Releases window and its check: what has just come out, and whether the version in hand is still the newest. One instance.</summary>
        public static ReleasesSession Releases()
        {
            if (_releases != null)
            {
                return _releases;
            }

            var resolved = OnlineEndpoint.Resolve(ConfiguredWebsite());
            // The fallback is "0.0.0" rather than "?" because this value is handed to the releases
            // as the current version to compare against.
            var addin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            var store = new CredentialTokenStore(resolved);
            _releases = new ReleasesSession(new HttpOnlineApi(resolved, addin), () => store.Read()?.Token, new ReleaseFileStore(), addin);
            _releases.Changed += () => Log.Information("Releases: this {Current} · newest {Latest}{Notice}", addin, _releases.Notice?.Version ?? "—", _releases.Notice is null ? string.Empty : " — told");
            return _releases;
        }

        /// <summary>Its update: installing a newer add-in. One instance.</summary>
        public static UpdateSession Updates()
        {
            if (_updates != null)
            {
                return _updates;
            }

            var resolved = OnlineEndpoint.Resolve(ConfiguredWebsite());
            var addin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            var api = new HttpOnlineApi(resolved, addin);
            var store = new CredentialTokenStore(resolved);
            _updates = new UpdateSession(new ReleaseInstaller(api, resolved), () => store.Read()?.Token);
            _updates.Changed += () =>
            {
                // Only the ready, failed and needs-zip steps are logged; steps in between would flood
                // the log during a download.
                if (_updates.Step == UpdateStep.NeedsZip || _updates.Step == UpdateStep.Ready || _updates.Step == UpdateStep.Failed)
                {
                    Log.Information("Updates: {Step} {Version}{Message}", _updates.Step, _updates.Version, _updates.Message == null ? string.Empty : " — " + _updates.Message);
                }
            };
            // UpdatedFrom is read once, when the session is first built, so the "updated from"
            // line appears at most once per run.
            if (_updates.UpdatedFrom is { } previous)
            {
                Log.Information("Updates: now {Current}, updated from {From}", addin, previous);
            }
            return _updates;
        }

        /// <summary>Its licence: what this seat is entitled to, signed on the website. One instance.</summary>
        public static LicenseSession License()
        {
            if (_license != null)
            {
                return _license;
            }

            var resolved = OnlineEndpoint.Resolve(ConfiguredWebsite());
            var addin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
            var store = new CredentialTokenStore(resolved);
            // The website's pinned verification key (PEM, SPKI/ECDSA P-256), baked in rather than read from the editable settings file.
            const string LicensePublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEl0dp/ZDfjHtrHIX5HuOEvRqlCNje\n" +
                "wA82zmTrcI7GFdYySHbVRLPhKGUpUAwTbQcscn4w6/4TqXiXhB6/SbT1XA==\n" +
                "-----END PUBLIC KEY-----";
            // The key is a compile-time constant, so editing online.json cannot swap the key used
            // to verify the licence.
            _license = new LicenseSession(new HttpOnlineApi(resolved, addin), () => store.Read()?.Token,
                () => store.Read()?.Account.Email,
                new LicenseFileStore(),
                LicensePublicKeyPem,
                null,
                OpenCommandsRibbon.RequireSignIn);
            Log.Information("License: sign-in {Required}", OpenCommandsRibbon.RequireSignIn ? "required (go-live build)" : "not required yet");
            // Only the seat's type name and the verdict's reason are logged, not the seat's
            // contents.
            _license.Changed += () => Log.Information("License: seat {Seat} · {Verdict}", _license.Seat.GetType().Name, _license.Check().Reason);
            return _license;
        }

        /// <summary>
        /// The website address from the settings file's <c>baseUrl</c>, else <c>null</c>; <see cref="OnlineEndpoint.Resolve(string?)"/> then falls back to its default.
        /// </summary>
        private static string? ConfiguredWebsite() => ConfiguredSetting("baseUrl");

        /// <summary>A named address from the same small file the website's own line is kept in; <c>null</c> when the station was never told it.</summary>
        private static string? ConfiguredSetting(string name)
        {
            try
            {
                // A missing file is not an error: null makes Resolve use its default website.
                if (!File.Exists(SettingsFile))
                {
                    return null;
                }

                using var document = JsonDocument.Parse(File.ReadAllText(SettingsFile));
                // A property that is not a JSON string makes GetString throw, which the catch
                // turns into null, as does malformed JSON.
                return document.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
            }
            catch (Exception exception)
            {
                // An unreadable file falls back to the default website.
                Log.Warning(exception, "Online: could not read {File}; using learning-site.example", SettingsFile);
                return null;
            }
        }

        /// <summary>
        /// This lives in roaming AppData, while the purchases list cache below lives in local
        /// AppData.
        /// </summary>
        public static string SettingsFile { get; } = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "online.json");
    }
}
