/*
 * Declares the local stores for licence and release state, the update file steps and the
 * uninstaller. In IUpdateFiles, DownloadAsync returns a zip path, which VerifyAsync and StageAsync
 * then take along with the same ReleaseInfo. StageAsync reports whether the update was staged,
 * needs a new loader or is broken, and Unstage removes a staged update.
 */
namespace Obtalix.Core.Online;

public interface ILicenseStore
{
    StoredLicense Read();

    void Save(StoredLicense license);
}

public interface IReleaseStore
{
    ReleaseState Read();

    void Save(ReleaseState state);
}

public interface IUpdateFiles
{
    string InstallProblem(ReleaseInfo release);

    Task<string> DownloadAsync(string token, ReleaseInfo release, IProgress<double> progress, CancellationToken cancellationToken);

    Task<bool> VerifyAsync(string zip, ReleaseInfo release);

    Task<StageResult> StageAsync(string zip, ReleaseInfo release);

    string StagedVersion();

    void Unstage();

    string UpdatedFrom();

    string RolledBack();
}

public interface IUninstaller
{
    bool ForThisUser { get; }

    bool Pending { get; }

    string KeptLibrary { get; }

    Task<string> StartAsync(bool deleteData);

    string Cancel();
}
