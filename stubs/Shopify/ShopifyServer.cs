// Stand-in for Shopify's Admin API: the HTTPS host, its certificate, the token endpoint, GraphQL, bulk files and media.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration.Memory;

namespace ShopifyStandIn;

/// <summary>Settings, section "Shopify".</summary>
public sealed class ShopifySettings
{
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    /// <summary>A fixed Admin API token that is also accepted, like a custom app's token.</summary>
    public string AccessToken { get; set; }
    /// <summary>Comma list of granted scopes; empty: those of shop.json.</summary>
    public string Scopes { get; set; }
    public string DataFile { get; set; } = "shop.json";
    /// <summary>Where the certificate's public part is written, PEM.</summary>
    public string CertificateFile { get; set; } = "shopify-standin.pem";
    public int BulkDelayMilliseconds { get; set; } = 300;
    public int TokenLifetimeSeconds { get; set; } = 86399;
}

public static class ShopifyServer
{
    const string InvalidToken = "[API] Invalid API key or access token (unrecognized login or wrong password)";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // The stand-in's own appsettings.json, embedded, is the lowest layer: in-process the host's file of that name wins.
        using (var defaults = typeof(ShopifyServer).Assembly.GetManifestResourceStream("ShopifyStandIn.appsettings.json")!)
            builder.Configuration.Sources.Insert(0, new MemoryConfigurationSource { InitialData = new ConfigurationBuilder().AddJsonStream(defaults).Build().AsEnumerable() });
        var settings = builder.Configuration.GetSection("Shopify").Get<ShopifySettings>() ?? new ShopifySettings();
        foreach (var url in (builder.Configuration["urls"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (!IsLoopback(url)) throw new InvalidOperationException($"The stand-in listens on loopback addresses only, not on {url}.");

        var certificate = CreateCertificate();
        var certificateFile = Path.Combine(AppContext.BaseDirectory, settings.CertificateFile);
        Directory.CreateDirectory(Path.GetDirectoryName(certificateFile)!);
        File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));

        var shop = new ShopData(Path.Combine(AppContext.BaseDirectory, settings.DataFile)) { BulkDelay = TimeSpan.FromMilliseconds(settings.BulkDelayMilliseconds) };
        var scopes = shop.Scopes(settings.Scopes);
        var tokens = new ConcurrentDictionary<string, DateTime>();
        var buckets = new ConcurrentDictionary<string, (double Available, DateTime At)>();
        if (!string.IsNullOrEmpty(settings.AccessToken)) tokens[settings.AccessToken] = DateTime.MaxValue;

        var app = builder.Build();

        app.MapPost("/admin/oauth/access_token", async (HttpContext ctx) =>
        {
            var p = ctx.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
            if (ctx.Request.HasFormContentType)
                foreach (var f in await ctx.Request.ReadFormAsync()) p[f.Key] = f.Value.ToString();
            else if (ctx.Request.ContentLength != 0)
                try
                {
                    if (await JsonNode.ParseAsync(ctx.Request.Body) is JsonObject o)
                        foreach (var (k, v) in o) p[k] = v?.ToString();
                }
                catch (System.Text.Json.JsonException) { return OAuthError(400, "invalid_request", "The request body is not valid JSON."); }
            if (p.GetValueOrDefault("grant_type") != "client_credentials")
                return OAuthError(400, "unsupported_grant_type", "The authorization grant type is not supported by the authorization server.");
            if (string.IsNullOrEmpty(settings.ClientId) || p.GetValueOrDefault("client_id") != settings.ClientId || p.GetValueOrDefault("client_secret") != settings.ClientSecret)
                return OAuthError(401, "invalid_client", "Client authentication failed due to unknown client, no client authentication included, or unsupported authentication method.");
            var token = "shpat_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            tokens[token] = DateTime.UtcNow.AddSeconds(settings.TokenLifetimeSeconds);
            return Results.Json(new { access_token = token, scope = string.Join(",", scopes.Order()), expires_in = settings.TokenLifetimeSeconds });
        });

        app.MapPost("/admin/api/{version}/graphql.json", async (HttpContext ctx, string version) =>
        {
            var token = ctx.Request.Headers["X-Shopify-Access-Token"].ToString();
            if (!tokens.TryGetValue(token, out var expires) || expires < DateTime.UtcNow)
                return Results.Json(new { errors = InvalidToken }, statusCode: 401);
            var versions = shop.Root["publicApiVersions"]!.AsArray().Where(v => (bool?)v!["supported"] == true).Select(v => (string)v!["handle"]).ToList();
            ctx.Response.Headers["X-Shopify-API-Version"] = versions.Contains(version) ? version : versions.FirstOrDefault();
            JsonObject body = null;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; } catch (System.Text.Json.JsonException) { }
            if (body?["query"] is not JsonValue qv || !qv.TryGetValue(out string query))
                return Results.Json(new { errors = new { query = "Required parameter missing or invalid" } }, statusCode: 400);

            var executor = new Executor(shop, scopes) { Host = $"{ctx.Request.Scheme}://{ctx.Request.Host}" };
            JsonObject result;
            try { result = executor.Run(query, body["variables"] as JsonObject, body["operationName"] is JsonValue on ? on.ToString() : null); }
            catch (Exception e)
            {
                app.Logger.LogError(e, "The stand-in failed on a query");
                result = new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = "Internal error. Looks like something went wrong on our end.", ["extensions"] = new JsonObject { ["code"] = "INTERNAL_SERVER_ERROR" } }) };
            }
            // Leaky bucket per token: 2000 points, 100 restored a second.
            const double max = 2000, restore = 100;
            var now = DateTime.UtcNow;
            // The bucket here only reports: the query has already run and the level is clamped at
            // 0, so this stub never refuses a request when points run out, unlike Shopify, which
            // answers a query costing more than the points available with a THROTTLED error
            // instead of data.
            var bucket = buckets.AddOrUpdate(token, _ => (max - executor.ActualCost, now), (_, b) =>
                (Math.Max(0, Math.Min(max, b.Available + (now - b.At).TotalSeconds * restore) - executor.ActualCost), now));
            result["extensions"] = new JsonObject
            {
                ["cost"] = new JsonObject
                {
                    ["requestedQueryCost"] = executor.RequestedCost, ["actualQueryCost"] = result.ContainsKey("data") ? executor.ActualCost : null,
                    ["throttleStatus"] = new JsonObject { ["maximumAvailable"] = max, ["currentlyAvailable"] = Math.Floor(bucket.Available), ["restoreRate"] = restore },
                },
            };
            return Results.Text(result.ToJsonString(Executor.Json), "application/json; charset=utf-8");
        });

        app.MapGet("/bulk/{name}", (string name) =>
            shop.BulkById("gid://shopify/BulkOperation/" + Path.GetFileNameWithoutExtension(name)) is { File: { } file } op && op.Finished(DateTime.UtcNow) && op.CanceledAt == null
                ? Results.Bytes(file, "application/jsonl") : Results.NotFound());

        app.MapGet("/cdn/{**path}", (string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" => Results.Bytes(Png(path), "image/png"),
            // The smallest MP4 there is: one "ftyp" box.
            ".mp4" => Results.Bytes([0, 0, 0, 24, .. "ftypisom"u8, 0, 0, 2, 0, .. "isommp42"u8], "video/mp4"),
            _ => Results.Text($"Stand-in file {path}\n", "text/plain"),
        });

        return app;
    }

    static IResult OAuthError(int status, string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: status);

    static bool IsLoopback(string url)
    {
        var host = url.Split("://").Last().Split('/')[0];
        host = host.StartsWith('[') ? host[1..host.IndexOf(']')] : host.Split(':')[0];
        return host == "localhost" || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));
    }

    /// <summary>A self-signed certificate for 127.0.0.1 and localhost, made at each start.</summary>
    static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Shopify stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// <summary>A small PNG of one colour, taken from a colour word in the path or else from its hash.</summary>
    static byte[] Png(string path, int size = 64)
    {
        var named = new Dictionary<string, (byte, byte, byte)>
        {
            ["red"] = (198, 40, 40), ["blue"] = (21, 101, 192), ["green"] = (46, 125, 50), ["grey"] = (158, 158, 158), ["orange"] = (239, 108, 0),
        };
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(path));
        var (r, g, b) = named.Where(c => path.Contains(c.Key, StringComparison.OrdinalIgnoreCase)).Select(c => c.Value)
            .DefaultIfEmpty((hash[0], hash[1], hash[2])).First();
        var raw = new byte[size * (1 + size * 3)];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var i = y * (1 + size * 3) + 1 + x * 3;
                (raw[i], raw[i + 1], raw[i + 2]) = (r, g, b);
            }
        using var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            var t = Encoding.ASCII.GetBytes(type);
            png.Write(BigEndian((uint)data.Length));
            png.Write(t);
            png.Write(data);
            png.Write(BigEndian(Crc32([.. t, .. data])));
        }
        Chunk("IHDR", [.. BigEndian((uint)size), .. BigEndian((uint)size), 8, 2, 0, 0, 0]);
        Chunk("IDAT", idat.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var d in data)
        {
            crc ^= d;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
