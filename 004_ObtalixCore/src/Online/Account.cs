namespace Obtalix.Core.Online;

/// <summary>One linked device as the site lists it.</summary>
public sealed record LinkedDevice(
    int Id,
    string Name,
    string? RevitVersion,
    string? AddinVersion,
    System.DateTimeOffset? LastSeen,
    string Status,
    bool IsThis);

/// <summary>Seats installed and allowed, concurrent use, and the device roster.</summary>
public sealed record LinkedDevices(int Installed, int MaxDevices, int Concurrent, System.Collections.Generic.IReadOnlyList<LinkedDevice> Devices);

/// <summary>Which link the add-in has: none (<see cref="NotConnected"/>), checked or remembered (<see cref="Connected"/>), or asked while the site was unreachable (<see cref="Offline"/>).</summary>
public enum AccountState
{
    /// <summary>
    /// The default value, so a new session reads as not connected until Load runs.
    /// </summary>
    NotConnected,
    Connected,
    Offline,
}
