using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using TorveLia.Client.Core.Connection;
using TorveLia.Protocol.V1;
using TorveLia.Stubs.Server;

namespace TorveLia.Client.Core.Tests;

/// <summary>
/// The stand-in server in process, with clients built as MainWindow builds them (an HTTPS base
/// address) plus the library's own handler hook, which the test host needs.
/// </summary>
public sealed class StandInHost : IAsyncDisposable
{
    public const string OwnerName = "owner";
    public const string OwnerPassword = "owner-password-for-tests";
    private readonly WebApplication _app;
    private readonly List<ClientConnectionService> _clients = [];

    private StandInHost(WebApplication app) => _app = app;

    public static async Task<StandInHost> StartAsync(params string[] settings)
    {
        var app = StandInServer.Create(
            [$"--Owner:Username={OwnerName}", $"--Owner:Password={OwnerPassword}", .. settings],
            builder => builder.WebHost.UseTestServer());
        await app.StartAsync();
        return new StandInHost(app);
    }

    public ClientConnectionService Client()
    {
        var server = _app.GetTestServer();
        var client = new ClientConnectionService(
            new HttpClient(server.CreateHandler()) { BaseAddress = new Uri("https://localhost/") },
            () => server.CreateHandler());
        _clients.Add(client);
        return client;
    }

    /// <summary>Signs in on a new client and connects live chat.</summary>
    public async Task<ClientConnectionService> SignInAsync(string username, string password, string device = "device-1")
    {
        var client = Client();
        var result = await client.LoginAsync(username, password, device, device + " name");
        Assert.True(result.Succeeded, result.Message);
        await client.ConnectLiveAsync();
        return client;
    }

    public Task<ClientConnectionService> OwnerAsync() => SignInAsync(OwnerName, OwnerPassword, "owner-device");

    /// <summary>Registers a member, has the owner approve it and signs it in.</summary>
    public async Task<ClientConnectionService> MemberAsync(ClientConnectionService owner, string username)
    {
        await Client().RegisterAsync(new RegistrationRequest(username, username + " display", MemberPassword));
        var registration = (await owner.GetRegistrationsAsync()).Single(r => r.Username == username);
        await owner.ReviewRegistrationAsync(registration.Id, approve: true);
        return await SignInAsync(username, MemberPassword);
    }

    public const string MemberPassword = "member-password-1";

    /// <summary>The next value an event raises, failing the test after ten seconds.</summary>
    public static Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => next.TrySetResult(value));
        return next.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients)
        {
            await client.DisposeAsync();
        }
        await _app.DisposeAsync();
    }
}
