/*
 * Unit checks for LicenseRules.Decide and OnlineEndpoint.Resolve, run against a fixed clock. They
 * cover matching the license ticket's email, refusal when sign-in is required and missing, and
 * which configured addresses Resolve keeps.
 */
using Obtalix.Core.Online;
using Xunit;

namespace Obtalix.Tests;

public class OnlineTests
{
    /// <summary>
    /// A fixed instant keeps the ticket's validity windows, set relative to it, the same on every
    /// run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    // An enforced, paid ticket that is valid now.
    private static LicenseTicket TicketOf(string email) =>
        new(email, 7, Enforced: true, "order", Stopped: false, Now.AddDays(30), Now.AddDays(-1), Now.AddDays(1));

    [Fact]
    public void DecideDropsTicketOfAnotherEmail()
    {
        var ticket = TicketOf("other@example.com");

        var own = LicenseRules.Decide(ticket, "OTHER@example.com", SeatState.Active, Now, Now, requireSignIn: true);
        var foreign = LicenseRules.Decide(ticket, "me@example.com", SeatState.Active, Now, Now, requireSignIn: true);

        Assert.True(own.Allowed);
        Assert.False(foreign.Allowed);
        // A ticket for another email counts as no license at all, not as a different lock reason.
        Assert.Equal(LockReason.NoLicense, foreign.Reason);
    }

    [Fact]
    public void DecideRefusesWhenSignInIsRequired()
    {
        var verdict = LicenseRules.Decide(null, null, SeatState.Unknown, Now, null, requireSignIn: true);

        Assert.False(verdict.Allowed);
        Assert.Equal(LockReason.NotSignedIn, verdict.Reason);
        Assert.NotNull(verdict.Message);
    }

    [Theory]
    [InlineData("http://127.0.0.1:5080/api/v2", "http://127.0.0.1:5080/")]
    [InlineData("https://portal.example.org/x", "https://portal.example.org/")]
    public void ResolveKeepsHttpsAndPlainHttpToThisMachine(string configured, string expected)
    {
        // Resolve keeps only the scheme and authority: /api/v2 and /x are dropped. Plain http is
        // kept for 127.0.0.1.
        Assert.Equal(new Uri(expected), OnlineEndpoint.Resolve(configured));
    }

    [Theory]
    [InlineData("http://portal.example.org/")]
    [InlineData("not an address")]
    public void ResolveRefusesPlainHttpElsewhere(string configured)
    {
        // Plain http to any other host and text that is not an address both fall back to Default.
        Assert.Equal(OnlineEndpoint.Default, OnlineEndpoint.Resolve(configured));
    }
}
