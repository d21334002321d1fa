// Stand-in for the Daily List account and sync server: the calls that AccountClient makes,
// with accounts, sessions and each account's library kept in memory for the life of the process.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace DailyList.SyncServer;

public static class SyncServerApp
{
    public const string Path = "/dailylist/sync/endpoint.php";

    public static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=sync.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("sync.example");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    public static WebApplication Build(string url, X509Certificate2 certificate)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var state = new ServerState();
        app.MapMethods(Path, ["POST", "DELETE"], async (HttpContext context) =>
        {
            var route = context.Request.Query["route"].ToString();
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
            lock (state) return state.Handle(context.Request.Method, route, body, context.Request.Headers.Authorization.ToString());
        });
        return app;
    }

    private sealed class Account(string id, string password)
    {
        public string Id { get; } = id;
        public string Password { get; } = password;
        public long Revision { get; set; }
        public JsonElement? Document { get; set; }
        public Dictionary<string, long> Operations { get; } = new();
    }

    private sealed class ServerState
    {
        private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> _sessions = new();

        public IResult Handle(string method, string route, JsonElement body, string authorization)
        {
            switch (method, route)
            {
                case ("POST", "accounts"):
                    var password = Text(body, "password");
                    if (Encoding.UTF8.GetByteCount(password) is < 12 or > 72) return Results.BadRequest();
                    _accounts.TryAdd(Text(body, "email").Trim(), new Account(Guid.NewGuid().ToString(), password));
                    return Results.Ok(new { });
                case ("POST", "verification/resend"):
                case ("POST", "password-reset"):
                    Console.WriteLine($"Would send a {(route == "password-reset" ? "password-reset" : "verification")} email to {Text(body, "email").Trim()}.");
                    return Results.Ok(new { });
                case ("POST", "sessions"):
                    if (!_accounts.TryGetValue(Text(body, "email").Trim(), out var account) || account.Password != Text(body, "password"))
                        return Results.StatusCode((int)HttpStatusCode.Unauthorized);
                    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                    _sessions[token] = account;
                    return Results.Ok(new { accountId = account.Id, token });
            }
            var bearer = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization["Bearer ".Length..] : string.Empty;
            if (!_sessions.TryGetValue(bearer, out var owner)) return Results.StatusCode((int)HttpStatusCode.Unauthorized);
            switch (method, route)
            {
                case ("DELETE", "sessions"):
                    _sessions.Remove(bearer);
                    return Results.Ok(new { });
                case ("POST", "document"):
                    return Results.Ok(new { revision = owner.Revision, document = owner.Document });
                case ("POST", "document/save"):
                    var operationId = Text(body, "operationId");
                    if (owner.Operations.TryGetValue(operationId, out var savedRevision))
                        return Results.Ok(new { status = "saved", revision = savedRevision });
                    if (!body.TryGetProperty("baseRevision", out var baseRevision) || baseRevision.GetInt64() != owner.Revision)
                        return Results.Ok(new { status = "conflict", revision = owner.Revision, document = owner.Document });
                    owner.Revision++;
                    owner.Document = body.GetProperty("document").Clone();
                    owner.Operations[operationId] = owner.Revision;
                    return Results.Ok(new { status = "saved", revision = owner.Revision });
            }
            return Results.NotFound();
        }

        private static string Text(JsonElement body, string name)
            => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()! : string.Empty;
    }
}
