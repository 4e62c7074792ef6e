namespace Obtalix.Core.Online;

/// <summary>Why a request did not give an answer.</summary>
public enum ApiError
{
    Offline,          // no internet / the site did not answer
    Unauthorized,     // token expired or removed
    InvalidGrant,     // wrong e-mail or password
    DeviceLimit,      // too many devices for this account
    Disabled,         // account switched off
    Server,           // the site answered but something broke
    Password,         // a new password that is not good enough
    /// <summary>
    /// Unlike InvalidGrant, the details were accepted but no token came back.
    /// </summary>
    Credentials       // sign-in did not give us a token (site too old or changed)
}

public enum LicenseAction
{
    None,
    Buy,
    Retry,
    Takeover,
    SignIn
}

public enum TakeoverMode
{
    Stop,
    Logout
}

/// <summary>Where one update stands, from nothing happening to being checked.</summary>
public enum UpdateStep
{
    None,
    Downloading,
    Verifying,
    Ready,      // checked, and waiting to be unpacked
    Failed,     // downloaded but the check did not pass
    NeedsZip    // the download is there, but the app cannot unpack the file itself
}

/// <summary>
/// Outcome of unpacking a checked update ready for the next start.
/// </summary>
public enum StageResult
{
    Staged,
    NeedsNewLoader,
    Broken
}
