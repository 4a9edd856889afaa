// Stand-in for the two outside services the manager talks to, so that it can be run on this machine.
// - Licence service: refuses every activation, trial and refresh with an HTTP error and a message;
//   it issues no token and holds no licence key.
// - Update service: started with --package PATH --version X, it answers a manifest request from a
//   lower version with an envelope signed by ServiceStandIn.update-signing-key.pem and serves the
//   package; with no package, or no newer one, it answers 204.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string? packagePath = app.Configuration["package"] is { Length: > 0 } path ? Path.GetFullPath(path) : null;
string packageVersion = app.Configuration["version"] ?? "";
string packageSha256 = packagePath is null ? "" : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(packagePath)));
using var signingKey = ECDsa.Create();
signingKey.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ServiceStandIn.update-signing-key.pem")));

IResult Refuse(string message) => Results.Json(new { message }, statusCode: StatusCodes.Status403Forbidden);
app.MapPost("/license/activate", () => Refuse("授权服务替身不签发许可证：该激活码无法在此激活。"));
app.MapPost("/license/activate/trial", () => Refuse("授权服务替身不签发许可证：无法在此开始试用。"));
app.MapPost("/license/refresh", () => Refuse("授权服务替身不签发许可证：无法在此续租。"));

app.MapGet("/updates/manifest", (HttpRequest request, string productId, string currentVersion, string channel, string platform) =>
{
    if (packagePath is null || !Version.TryParse(currentVersion, out var current) || Version.Parse(packageVersion) <= current)
    {
        return Results.NoContent();
    }

    var manifest = new
    {
        schemaVersion = 1,
        productId,
        version = packageVersion,
        channel,
        platform,
        publishedAtUtc = DateTimeOffset.UtcNow,
        downloadUrl = $"https://{request.Host}/updates/packages/{packageVersion}/EvbeFen.BilingualManager.exe",
        sha256 = packageSha256,
        sizeBytes = new FileInfo(packagePath).Length,
        mandatory = false,
        releaseNotesZh = $"版本 {packageVersion}（由更新服务替身提供）。",
        releaseNotesEn = $"Version {packageVersion} (served by the update service stand-in).",
    };
    string payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(manifest));
    byte[] signature = signingKey.SignData(
        Encoding.ASCII.GetBytes("evbefen-update-v1." + payload),
        HashAlgorithmName.SHA256,
        DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    return Results.Json(new { schemaVersion = 1, payload, signature = Base64Url.EncodeToString(signature) });
});

app.MapGet("/updates/packages/{version}/EvbeFen.BilingualManager.exe", (string version) =>
    packagePath is not null && version == packageVersion
        ? Results.File(packagePath, "application/octet-stream")
        : Results.NotFound());

app.Run();
