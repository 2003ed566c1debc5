using System.Net;
using TorveLia.Protocol.V1;
using static TorveLia.Client.Core.Tests.StandInHost;

namespace TorveLia.Client.Core.Tests;

public sealed class AccountJobsTests
{
    [Fact]
    public async Task RegistrationWaitsForApprovalThenSignsIn()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        // Set up before RegisterAsync so the owner's RegistrationSubmitted push is caught; the
        // wait resolves to true when it fires.
        var submitted = Next<bool>(h => owner.RegistrationSubmitted += () => h(true));
        var visitor = host.Client();
        var receipt = await visitor.RegisterAsync(new RegistrationRequest("carol", "Carol", MemberPassword));
        Assert.True(await submitted);
        Assert.Equal("pending", (await visitor.GetRegistrationStatusAsync(receipt.Token)).Status);
        // A login before approval does not throw; it returns Succeeded false with the server's
        // reason as the message.
        var pending = await visitor.LoginAsync("carol", MemberPassword, "d", "pc");
        Assert.Equal((false, "Your account is awaiting administrator approval."), (pending.Succeeded, pending.Message));

        var registration = Assert.Single(await owner.GetRegistrationsAsync());
        await owner.ReviewRegistrationAsync(registration.Id, approve: true);
        Assert.Equal("approved", (await visitor.GetRegistrationStatusAsync(receipt.Token)).Status);
        var signedIn = await visitor.LoginAsync("carol", MemberPassword, "d", "pc");
        Assert.Equal("Carol", signedIn.Member!.DisplayName);
        Assert.Contains(signedIn.Channels, c => c.Id == "community");

        var declined = await visitor.RegisterAsync(new RegistrationRequest("dave", "Dave", MemberPassword));
        // Assert.Single passes here only if carol's approved registration no longer appears in the
        // list, leaving dave's as the only entry.
        await owner.ReviewRegistrationAsync(Assert.Single(await owner.GetRegistrationsAsync()).Id, approve: false);
        Assert.Equal("declined", (await visitor.GetRegistrationStatusAsync(declined.Token)).Status);
    }

    [Fact]
    public async Task RegistrationIsRefusedWithTheServersReason()
    {
        await using var host = await StartAsync();
        var visitor = host.Client();
        // OwnerName already belongs to the owner, so the server refuses it; its status and text
        // come back as the exception's StatusCode and Message.
        var taken = await Assert.ThrowsAsync<HttpRequestException>(() => visitor.RegisterAsync(new(OwnerName, "Again", MemberPassword)));
        Assert.Equal((HttpStatusCode.BadRequest, "That username is already taken."), (taken.StatusCode, taken.Message));
        var blank = await Assert.ThrowsAsync<HttpRequestException>(() => visitor.RegisterAsync(new(" ", "Blank", MemberPassword)));
        Assert.Equal("Choose a username.", blank.Message);
        // "elevenchars" is 11 characters, one short of the 12 the message asks for.
        var shortPassword = await Assert.ThrowsAsync<HttpRequestException>(() => visitor.RegisterAsync(new("erin", "Erin", "elevenchars")));
        Assert.Equal("The password must be at least 12 characters long.", shortPassword.Message);
    }

    [Fact]
    public async Task BadPasswordsAndUnknownNamesAreNotAccepted()
    {
        await using var host = await StartAsync();
        var client = host.Client();
        var wrong = await client.LoginAsync(OwnerName, "not the password", "d", "pc");
        var unknown = await client.LoginAsync("nobody", OwnerPassword, "d", "pc");
        Assert.Equal((false, "The username or password was not accepted."), (wrong.Succeeded, wrong.Message));
        // Only Succeeded is checked for an unknown name, so its message may differ from the
        // wrong-password one.
        Assert.False(unknown.Succeeded);
        // Neither failed login leaves the client signed in.
        Assert.False(client.IsAuthenticated);
    }

    [Fact]
    public async Task RevokingADeviceEndsItsSession()
    {
        await using var host = await StartAsync();
        var laptop = await host.SignInAsync(OwnerName, OwnerPassword, "laptop");
        var desktop = await host.SignInAsync(OwnerName, OwnerPassword, "desktop");
        var sessions = await desktop.GetSessionsAsync();
        // Both devices sign in to the same account, but IsCurrent marks only the device that makes
        // the call.
        Assert.Equal(["desktop"], sessions.Where(s => s.IsCurrent).Select(s => s.DeviceId));
        Assert.Equal(2, sessions.Count);

        var revoked = Next<bool>(h => laptop.AccountSessionRevoked += () => h(true));
        await desktop.RevokeDeviceAsync("laptop");
        Assert.True(await revoked);
        // After revocation the laptop's requests are answered with 401 Unauthorized.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => laptop.GetChannelsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Single(await desktop.GetSessionsAsync());
        await desktop.LogoutAsync();
        Assert.False(desktop.IsAuthenticated);
    }

    [Fact]
    public async Task TrustedComputerResetsAForgottenPassword()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        await host.MemberAsync(owner, "bob");
        var bob = await host.SignInAsync("bob", MemberPassword, "home");
        var trust = await bob.TrustRecoveryAsync();
        var other = await host.SignInAsync("bob", MemberPassword, "work");
        var visitor = host.Client();
        const string newPassword = "a brand new password";

        // The token counts only for the device it was made on.
        await Assert.ThrowsAsync<HttpRequestException>(() => visitor.RecoverPasswordAsync(new("bob", "work", trust.Token, newPassword)));
        // The work device's session is expected to end when the password is recovered from home.
        var ended = Next<bool>(h => other.AccountSessionRevoked += () => h(true));
        await visitor.RecoverPasswordAsync(new("bob", "home", trust.Token, newPassword));
        Assert.True(await ended);
        // The old password stops working, and the visitor ends up signed in as bob on the home
        // device, which the calls below rely on.
        Assert.False((await visitor.LoginAsync("bob", MemberPassword, "home", "pc")).Succeeded);
        Assert.True((await visitor.LoginAsync("bob", newPassword, "home", "pc")).Succeeded);
        // Recovery also ends the trust, as does removing it.
        await Assert.ThrowsAsync<HttpRequestException>(() => visitor.RecoverPasswordAsync(new("bob", "home", trust.Token, MemberPassword)));
        // Works because the visitor is signed in as bob on home after the successful login above.
        var again = await visitor.TrustRecoveryAsync();
        await visitor.RemoveRecoveryTrustAsync();
        await Assert.ThrowsAsync<HttpRequestException>(() => visitor.RecoverPasswordAsync(new("bob", "home", again.Token, MemberPassword)));
    }

    [Fact]
    public async Task DisplayNameChangesAndIsPushed()
    {
        await using var host = await StartAsync();
        var owner = await host.OwnerAsync();
        var pushed = Next<MemberSummary>(h => owner.ProfileChanged += h);
        await owner.ChangeDisplayNameAsync("The Owner");
        // The caller's CurrentMember is updated as well as the pushed summary.
        Assert.Equal("The Owner", owner.CurrentMember!.DisplayName);
        Assert.Equal("The Owner", (await pushed).DisplayName);
        // A name of 81 characters and a name of only whitespace are both refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => owner.ChangeDisplayNameAsync(new string('x', 81)));
        await Assert.ThrowsAsync<HttpRequestException>(() => owner.ChangeDisplayNameAsync(" "));
    }
}
