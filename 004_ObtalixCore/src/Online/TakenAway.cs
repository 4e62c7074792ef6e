namespace Obtalix.Core.Online;

/// <summary>What has been taken away from this computer, and what comes of it being run again.</summary>
public enum LockReason
{
    None,
    NotSignedIn,   // the account was signed out here, deliberately or not
    NeedsOnline,   // asked to be checked with the account, and could not be reached in time
    ClockBack,     // the computer's clock is set earlier than it was before
    NoLicense,     // the computer has no record of this sign-in at all
    Stopped,       // taken off by hand on this computer
    InUse          // left in another session of this application
}

/// <summary>
/// Public key used to check signed license tickets; replacing it rejects every ticket already
/// issued.
/// </summary>
public static class LicenseKeys
{
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEl0dp/ZDfjHtrHIX5HuOEvRqlCNje\nwA82zmTrcI7GFdYySHbVRLPhKGUpUAwTbQcscn4w6/4TqXiXhB6/SbT1XA==\n-----END PUBLIC KEY-----";
}

/// <summary>
/// Public key used to check release downloads; kept apart from the license key.
/// </summary>
public static class ReleaseKeys
{
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQG/XwQErvn6yelPMvKLVPYkJeLtq\nuSk22N7Z7Z4/YUqQinN1W65bIwmTQZJSeytbz65fU7Ufc30Pchwaf8GmdQ==\n-----END PUBLIC KEY-----";
}
