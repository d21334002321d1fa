using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using DailyList.Core;
using DailyList.SyncServer;
using Microsoft.AspNetCore.Builder;

namespace DailyList.Tests;

/// <summary>The sync server stand-in on a loopback port, reached as https://sync.example.</summary>
public sealed class SyncServerFixture : IAsyncLifetime
{
    /// <summary>
    /// One certificate per fixture, served by the server and matched by every client.
    /// </summary>
    private readonly X509Certificate2 _certificate = SyncServerApp.CreateCertificate();
    private WebApplication? _app;
    private int _port;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port; the bound port is read back from Urls once the
        // server has started.
        _app = SyncServerApp.Build("https://127.0.0.1:0", _certificate);
        await _app.StartAsync();
        _port = new Uri(_app.Urls.First()).Port;
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>A client as the program makes it, redirects off, connected to the stand-in (or to a closed port).</summary>
    public AccountClient Client(bool reachable = true)
    {
        // An unreachable client gets a port nothing listens on, so its connections fail.
        var port = reachable ? _port : ClosedPort();
        return new AccountClient(new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectCallback = async (_, cancellationToken) =>
            {
                // Ignores the host and endpoint the request asks for and always dials loopback at
                // the chosen port.
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(IPAddress.Loopback, port, cancellationToken);
                // ownsSocket makes disposing the stream close the socket.
                return new NetworkStream(socket, ownsSocket: true);
            },
            SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == _certificate.GetCertHashString() }
        }));
    }

    private static int ClosedPort()
    {
        // Binds port 0 to obtain a free port, then stops, leaving nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public class AccountTests(SyncServerFixture server) : IClassFixture<SyncServerFixture>
{
    private const string Password = "correct horse battery";

    [Fact]
    public async Task Account_CreateSignInResendResetAndSignOut()
    {
        var client = server.Client();
        // A new email per test, since accounts outlive a test in the shared server.
        var email = $"{Guid.NewGuid():N}@example.com";
        var device = Guid.NewGuid().ToString();
        await client.CreateAccountAsync(email, Password);
        var session = await client.SignInAsync($" {email.ToUpperInvariant()} ", Password, device);
        Assert.True(Guid.TryParse(session.AccountId, out _));

        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SignInAsync(email, "not the password", device));
        // A 401 surfaces as InvalidOperationException carrying the status code.
        Assert.Equal("Sign-in failed (HTTP 401).", wrong.Message);
        // A short password is refused before any request: this client cannot connect.
        await Assert.ThrowsAsync<ArgumentException>(() => server.Client(reachable: false).SignInAsync(email, "short", device));

        await client.ResendVerificationAsync(email);
        await client.RequestPasswordResetAsync(email);
        // A new account has no stored document yet.
        Assert.Null((await client.LoadLibraryAsync(session)).Document);
        await client.SignOutAsync(session);
        // Sign-out removed the token, so the same session now gets 401.
        var signedOut = await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoadLibraryAsync(session));
        Assert.Equal("Loading the shared library failed (HTTP 401).", signedOut.Message);
    }

    [Fact]
    public void CredentialStore_SavedSessionIsReadBackAndGoneAfterDelete()
    {
        // A fresh HOME, so the store starts without sessions saved by earlier tests.
        UI.NewHome();
        var store = new WindowsCredentialStore();
        store.Save(new AccountSession("1b4e28ba-2fa1-11d2-883f-0016d3cca427", new string('a', 64)));
        store.Save(new AccountSession("6fa459ea-ee8a-3ca4-894e-db77e160355e", new string('b', 64)));
        // The second Save replaces the first.
        Assert.Equal(new AccountSession("6fa459ea-ee8a-3ca4-894e-db77e160355e", new string('b', 64)), store.Read());
        store.Delete();
        Assert.Null(store.Read());
    }
}

public class SyncTests(SyncServerFixture server) : IClassFixture<SyncServerFixture>
{
    private sealed class Device(LocalLibraryState state, AccountSession session, AccountClient client)
    {
        public LocalLibraryState State { get; } = state;
        /// <summary>
        /// List index 0 of the device's own library, created if absent.
        /// </summary>
        public List<TaskItem> List => State.Library.GetOrCreateList(0);

        /// <summary>As MainWindow does after an edit: queue the upload, then sync.</summary>
        public Task<SyncResult> SyncAsync()
        {
            LibrarySyncService.PreparePendingUpload(State);
            // A new service per sync; the persistence callback does nothing, so only State shows
            // the result.
            return new LibrarySyncService(client).SyncAsync(State, session, _ => { });
        }
    }

    private async Task<(Device, Device)> TwoDevicesAsync()
    {
        var client = server.Client();
        var email = $"{Guid.NewGuid():N}@example.com";
        await client.CreateAccountAsync(email, "correct horse battery");
        // Each device starts from an empty library with sync enabled; both share the client but
        // sign in with their own device id, so they hold separate sessions.
        Device Sign(AccountSession session) => new(new LocalLibraryState { Sync = { AccountId = session.AccountId, Enabled = true } }, session, client);
        var first = Sign(await client.SignInAsync(email, "correct horse battery", Guid.NewGuid().ToString()));
        var second = Sign(await client.SignInAsync(email, "correct horse battery", Guid.NewGuid().ToString()));
        return (first, second);
    }

    [Fact]
    public async Task Sync_AnEditOnOneDeviceReachesTheOther()
    {
        var (first, second) = await TwoDevicesAsync();
        first.List.Add(new TaskItem { Text = "Buy milk" });
        Assert.Equal("Sync successful.", (await first.SyncAsync()).Message);
        // The second device has no edit of its own; its sync must download the first device's
        // upload.
        await second.SyncAsync();
        Assert.Equal("Buy milk", Assert.Single(second.List).Text);
        // A finished sync leaves nothing queued.
        Assert.Null(second.State.Sync.PendingUpload);
    }

    [Fact]
    public async Task Sync_EditsToDifferentTasksOnBothDevicesAreMerged()
    {
        var (first, second) = await TwoDevicesAsync();
        first.List.AddRange([new TaskItem { Text = "a" }, new TaskItem { Text = "b" }]);
        // Both devices hold a and b from one upload before editing different tasks.
        await first.SyncAsync();
        await second.SyncAsync();
        first.List[0].Completed = true;
        second.List[1].RecurrenceDays = 2;
        second.List.Add(new TaskItem { Text = "c" });
        // Three syncs are needed: first uploads its completion; second merges that with its two
        // edits and uploads the result; first then takes in the merge.
        await first.SyncAsync();
        await second.SyncAsync();
        await first.SyncAsync();
        foreach (var device in new[] { first, second })
        {
            Assert.Equal(["a", "b", "c"], device.List.Select(task => task.Text));
            Assert.True(device.List[0].Completed);
            Assert.Equal(2, device.List[1].RecurrenceDays);
        }
    }

    [Fact]
    public async Task Sync_ASavedListDeletedOnBothDevicesStaysDeleted()
    {
        var (first, second) = await TwoDevicesAsync();
        first.State.Library.SavedLists["Weekly"] = [new TaskItem { Text = "Laundry" }];
        await first.SyncAsync();
        await second.SyncAsync();
        // Both devices delete the list starting from the same synced state.
        first.State.Library.SavedLists.Remove("Weekly");
        second.State.Library.SavedLists.Remove("Weekly");
        await first.SyncAsync();
        // The first device has already uploaded the deletion, so the second must merge against it
        // without the list coming back.
        Assert.Equal("Sync successful.", (await second.SyncAsync()).Message);
        Assert.Empty(second.State.Library.SavedLists);
    }

    [Fact]
    public async Task Sync_WithTheServerUnreachableThePendingUploadStaysQueued()
    {
        var (device, _) = await TwoDevicesAsync();
        // A service whose client can reach nothing.
        var offline = new LibrarySyncService(server.Client(reachable: false));
        device.List.Add(new TaskItem { Text = "Offline edit" });
        // Queued first, as after an edit, so the failed sync has an upload to keep.
        LibrarySyncService.PreparePendingUpload(device.State);
        LocalLibraryState? persisted = null;
        // The connection failure propagates out of SyncAsync.
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.SyncAsync(device.State, new AccountSession(device.State.Sync.AccountId!, new string('0', 64)), state => persisted = state));
        // The state was never handed to the persistence callback.
        Assert.Null(persisted);
        // The queued upload still carries the offline edit.
        Assert.Equal("Offline edit", Assert.Single(device.State.Sync.PendingUpload!.Document.GetOrCreateList(0)).Text);
    }
}
