/*
 * Wraps the Daily List account service, which is reached at a single fixed HTTPS endpoint whose
 * route is chosen by a query parameter. Sign-in yields an AccountSession whose token every later
 * authenticated call sends as a bearer header. Library loads and saves carry a revision number so
 * that a save against a stale revision comes back as a conflict holding the server's copy. All
 * responses go through the same redirect and status checks, and failures surface as
 * InvalidOperationException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DailyList.Core;
public sealed record AccountSession(string AccountId, string Token);
public sealed record RemoteLibrary(long Revision, LibraryDocument Document);
/// <summary>
/// Saved is true with the new Revision on success; on conflict it is false and ConflictDocument
/// holds the server's document.
/// </summary>
public sealed record SaveLibraryResult(bool Saved, long Revision, LibraryDocument? ConflictDocument);

public sealed class AccountClient
{
    public const string Endpoint = "https://sync.example/dailylist/sync/endpoint.php";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly HttpClient _client;
    public AccountClient(HttpClient? client = null)
    {
        // Automatic redirects are turned off so that a 3xx reply reaches the redirect checks
        // instead of being followed, and a hung request ends after 20 seconds; an injected client
        // keeps its own settings.
        _client = client ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    }
    public async Task<AccountSession> SignInAsync(string email, string password, string deviceId, CancellationToken cancellationToken = default)
    {
        // Refuses to send credentials unless the endpoint constant parses as an absolute HTTPS URI
        // on the expected host.
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var endpoint) || endpoint.Scheme != Uri.UriSchemeHttps || endpoint.Host != "sync.example") throw new InvalidOperationException("Daily List account endpoint is not configured for HTTPS.");
        if (!Guid.TryParse(deviceId, out _)) throw new ArgumentException("Device ID must be a UUID.", nameof(deviceId));
        var passwordBytes = System.Text.Encoding.UTF8.GetByteCount(password);
        // Counts UTF-8 bytes rather than characters, so six two-byte characters make 12 bytes and
        // pass, while 72 ASCII characters is the largest accepted length.
        if (passwordBytes is < 12 or > 72) throw new ArgumentException("Password must be 12 to 72 UTF-8 bytes.", nameof(password));
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{Endpoint}?route=sessions") { Content = JsonContent.Create(new { email = email.Trim(), password, deviceId, clientPlatform = "windows" }, options: JsonOptions) };
        using var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Only 301, 302, 307 and 308 get this message; any other non-success code falls through to
        // the generic failure below.
        if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect) throw new InvalidOperationException("Daily List rejected an unexpected account-service redirect.");
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Sign-in failed (HTTP {(int)response.StatusCode}).");
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Daily List returned an empty sign-in response.");
        // A session is accepted only when the account ID is a GUID and the token is exactly 64
        // characters of digits and lowercase a to f.
        if (!Guid.TryParse(login.AccountId, out _) || string.IsNullOrWhiteSpace(login.Token) || login.Token.Length != 64 || !login.Token.All(character => char.IsAsciiHexDigit(character) && !char.IsUpper(character))) throw new InvalidOperationException("Daily List returned an invalid sign-in session.");
        return new AccountSession(login.AccountId, login.Token);
    }
    public Task CreateAccountAsync(string email, string password, CancellationToken cancellationToken = default)
        => SendPublicAsync("accounts", new { email = email.Trim(), password }, "Account request failed", cancellationToken);
    public Task ResendVerificationAsync(string email, CancellationToken cancellationToken = default)
        => SendPublicAsync("verification/resend", new { email = email.Trim() }, "Verification request failed", cancellationToken);
    public Task RequestPasswordResetAsync(string email, CancellationToken cancellationToken = default)
        => SendPublicAsync("password-reset", new { email = email.Trim() }, "Password reset request failed", cancellationToken);
    public async Task SignOutAsync(AccountSession session, CancellationToken cancellationToken = default)
    {
        using var request = AuthenticatedRequest("sessions", session, new { });
        // AuthenticatedRequest always builds a POST, so the method is switched to DELETE here
        // while the empty JSON body stays attached.
        request.Method = HttpMethod.Delete;
        using var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        EnsureEndpointResponse(response, "Sign-out failed");
    }
    private async Task SendPublicAsync(string route, object body, string errorPrefix, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{Endpoint}?route={route}") { Content = JsonContent.Create(body, options: JsonOptions) };
        using var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        EnsureEndpointResponse(response, errorPrefix);
    }
    public async Task<RemoteLibrary> LoadLibraryAsync(AccountSession session, CancellationToken cancellationToken = default)
    {
        using var request = AuthenticatedRequest("document", session, new { });
        using var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        EnsureEndpointResponse(response, "Loading the shared library failed");
        var document = await response.Content.ReadFromJsonAsync<DocumentResponse>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Daily List returned an empty library response.");
        return new RemoteLibrary(document.Revision, document.Document);
    }
    public async Task<SaveLibraryResult> SaveLibraryAsync(AccountSession session, PendingUpload upload, CancellationToken cancellationToken = default)
    {
        // The base revision lets the server detect that another device saved first, and the
        // operation ID travels with the document.
        using var request = AuthenticatedRequest("document/save", session, new { operationId = upload.OperationId, baseRevision = upload.ExpectedRevision, document = upload.Document });
        using var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        EnsureEndpointResponse(response, "Saving the shared library failed");
        var result = await response.Content.ReadFromJsonAsync<SaveResponse>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Daily List returned an empty save response.");
        if (result.Status == "saved") return new SaveLibraryResult(true, result.Revision, null);
        // A conflict reply without a document, or any unknown status, falls through to the
        // exception below.
        if (result.Status == "conflict" && result.Document is not null) return new SaveLibraryResult(false, result.Revision, result.Document);
        throw new InvalidOperationException("Daily List returned an invalid save response.");
    }

    /// <summary>
    /// Every authenticated route is a POST with a camel-cased JSON body and the session token as a
    /// bearer credential.
    /// </summary>
    private static HttpRequestMessage AuthenticatedRequest(string route, AccountSession session, object body) => new(HttpMethod.Post, $"{Endpoint}?route={route}")
    {
        Content = JsonContent.Create(body, options: JsonOptions),
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.Token) }
    };

    /// <summary>
    /// The redirect test runs first so that a redirect gets its own message instead of the
    /// operation's generic HTTP failure text.
    /// </summary>
    private static void EnsureEndpointResponse(HttpResponseMessage response, string operation)
    {
        if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect) throw new InvalidOperationException("Daily List rejected an unexpected account-service redirect.");
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"{operation} (HTTP {(int)response.StatusCode}).");
    }
    /// <summary>
    /// These private records take the camel-cased JSON replies, so their property names must match
    /// the service's fields.
    /// </summary>
    private sealed record LoginResponse(string AccountId, string Token);
    private sealed record DocumentResponse(long Revision, LibraryDocument Document);
    private sealed record SaveResponse(string Status, long Revision, LibraryDocument? Document);
}
