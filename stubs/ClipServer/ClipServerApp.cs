// Stand-in for the maker's clip server (a small working replacement, not the real service):
// accounts with API keys, account limits, uploads with share links, the upload list, public
// config, the password-reset page, game art lookup and an update manifest. Its data lives in the
// folder given as Data (default ./clipserver-data).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telsavia.Stubs.ClipServer;

public static class ClipServerApp
{
    private sealed record Account(string Username, string Email, string Salt, string Hash, string ApiKey);
    private sealed record Upload(string Id, string Owner, string Game, string Title, string FileName, long SizeBytes, DateTime CreatedUtc);
    private sealed record Game(string Exe, string Name, string IconUrl);
    private sealed class Store
    {
        public List<Account> Accounts { get; set; } = new();
        public List<Upload> Uploads { get; set; } = new();
    }
    private sealed record Credentials(string? Username, string? Password, string? Email);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        var app = builder.Build();
        var config = app.Configuration;
        var data = Path.GetFullPath(config["Data"] ?? "clipserver-data");
        var uploads = Path.Combine(data, "uploads");
        Directory.CreateDirectory(uploads);
        var storePath = Path.Combine(data, "store.json");
        var store = File.Exists(storePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(storePath))! : new Store();
        long maxBytes = config.GetValue("MaxBytes", 8L * 1024 * 1024);
        int maxSeconds = config.GetValue("MaxSeconds", 120);
        // Read at each lookup, so games added to the file are known at once; none without it.
        var gamesPath = Path.Combine(data, "games.json");
        List<Game> Games() => File.Exists(gamesPath) ? JsonSerializer.Deserialize<List<Game>>(File.ReadAllText(gamesPath))! : new();

        void Save() => File.WriteAllText(storePath, JsonSerializer.Serialize(store));
        IResult Refuse(int status, string message) => Results.Json(new { message }, statusCode: status);
        Account? Caller(HttpContext context)
        {
            var key = context.Request.Headers["X-Api-Key"].ToString();
            lock (store) return store.Accounts.FirstOrDefault(a => key.Length > 0 && a.ApiKey == key);
        }
        string Base(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";
        string HashOf(string password, string salt)
            => Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromHexString(salt), 100_000, HashAlgorithmName.SHA256, 32));
        object Signed(Account a) => new { apiKey = a.ApiKey, username = a.Username, emailVerified = true, message = (string?)null };

        app.MapPost("/api/account/register", (Credentials c) =>
        {
            if (string.IsNullOrWhiteSpace(c.Username) || c.Password is not { Length: >= 8 } || string.IsNullOrWhiteSpace(c.Email))
                return Refuse(400, "A username, an email address and a password of at least 8 characters are needed.");
            lock (store)
            {
                if (store.Accounts.Any(a => a.Username.Equals(c.Username, StringComparison.OrdinalIgnoreCase)))
                    return Refuse(409, "That username is taken.");
                var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var account = new Account(c.Username.Trim(), c.Email.Trim(), salt, HashOf(c.Password, salt), Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
                store.Accounts.Add(account);
                Save();
                return Results.Json(Signed(account));
            }
        });

        app.MapPost("/api/account/login", (Credentials c) =>
        {
            Account? account;
            lock (store) account = store.Accounts.FirstOrDefault(a => a.Username.Equals(c.Username ?? "", StringComparison.OrdinalIgnoreCase));
            return account is not null && HashOf(c.Password ?? "", account.Salt) == account.Hash
                ? Results.Json(Signed(account))
                : Refuse(401, "Wrong username or password.");
        });

        app.MapGet("/api/account", (HttpContext context) => Caller(context) is { } a
            ? Results.Json(new { username = a.Username, limits = new { maxBytes, maxSeconds } })
            : Refuse(401, "Sign in again."));

        app.MapPost("/api/clips", async (HttpContext context, string game, string title, string fileName) =>
        {
            if (Caller(context) is not { } account) return Refuse(401, "Sign in again.");
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
            var path = Path.Combine(uploads, id + Path.GetExtension(fileName));
            await using (var file = File.Create(path))
                await context.Request.Body.CopyToAsync(file);
            long size = new FileInfo(path).Length;
            if (size > maxBytes)
            {
                File.Delete(path);
                return Refuse(413, "The clip is larger than your account allows.");
            }
            lock (store)
            {
                store.Uploads.Add(new Upload(id, account.Username, game, title, fileName, size, DateTime.UtcNow));
                Save();
            }
            return Results.Json(new { id, shareUrl = $"{Base(context)}/c/{id}" });
        });

        app.MapGet("/api/clips", (HttpContext context) =>
        {
            if (Caller(context) is not { } account) return Refuse(401, "Sign in again.");
            lock (store)
                return Results.Json(store.Uploads.Where(u => u.Owner == account.Username).Select(u => new
                {
                    u.Id, u.Game, u.Title, u.FileName, shareUrl = $"{Base(context)}/c/{u.Id}", u.SizeBytes, u.CreatedUtc,
                }).ToList());
        });

        app.MapGet("/c/{id}", (string id) =>
        {
            Upload? upload;
            lock (store) upload = store.Uploads.FirstOrDefault(u => u.Id == id);
            if (upload is null) return Results.NotFound();
            var type = Path.GetExtension(upload.FileName).ToLowerInvariant() switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", _ => "video/mp4" };
            return Results.File(Path.Combine(uploads, id + Path.GetExtension(upload.FileName)), type, enableRangeProcessing: true);
        });

        app.MapGet("/api/public-config", () => Results.Json(new { discordAppId = config["DiscordAppId"] }));

        app.MapGet("/forgot", () => Results.Content(
            "<html><body><h1>Reset your password</h1><p>This stand-in clip server has no mail service: ask its operator to reset your account.</p></body></html>",
            "text/html", Encoding.UTF8));

        app.MapGet("/api/games/lookup", (string exe) => Games().FirstOrDefault(g => g.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase)) is { } g
            ? Results.Json(new { name = g.Name, iconUrl = g.IconUrl })
            : Results.NotFound());

        // The update manifest describes the installer placed in Data/updates as UpdateVersion, when both are given.
        app.MapGet("/updates/manifest.json", () =>
        {
            var installer = Directory.Exists(Path.Combine(data, "updates")) ? Directory.GetFiles(Path.Combine(data, "updates")).FirstOrDefault() : null;
            if (installer is null || config["UpdateVersion"] is not { } version) return Results.NotFound();
            using var stream = File.OpenRead(installer);
            return Results.Json(new
            {
                version,
                url = Path.GetFileName(installer),
                size = stream.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(stream)),
                notes = config["UpdateNotes"] ?? "A newer LensCap from the stand-in server.",
            });
        });
        app.MapGet("/updates/{file}", (string file) =>
        {
            var path = Path.Combine(data, "updates", Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });

        return app;
    }
}
