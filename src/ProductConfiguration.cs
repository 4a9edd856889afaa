/*
 * Loads the product settings from product.json beside the running executable into three nested
 * objects, and turns read and parse errors into InvalidOperationException for the caller to show.
 * The licensing and update parts each offer IsConfigured, which requires HTTPS endpoints and a
 * non-empty public key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvbeFen.BilingualManager;

/// <summary>
/// Product settings shipped beside the executable as product.json; the version is the executable's
/// own, so a staged update brings its own version.
/// </summary>
internal sealed class ProductConfiguration
{
    [JsonPropertyName("productId")] public string ProductId { get; init; } = "";
    [JsonPropertyName("licensing")] public LicensingConfiguration Licensing { get; init; } = new();
    [JsonPropertyName("updates")] public UpdateConfiguration Updates { get; init; } = new();

    [JsonIgnore]
    public string Version { get; init; } =
        typeof(ProductConfiguration).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    internal static ProductConfiguration Load(string? path = null)
    {
        // Beside the executable itself: a self-extracting single file runs from a temporary folder.
        path ??= Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "product.json");
        try
        {
            // A file holding just JSON null yields null here, and that is turned into a
            // JsonException so it is reported like any parse error.
            return JsonSerializer.Deserialize<ProductConfiguration>(File.ReadAllText(path))
                ?? throw new JsonException("product.json is empty.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Missing files and folders arrive as IOException subclasses; all three kinds become
            // one message that Program shows before any window opens.
            throw new InvalidOperationException("无法读取产品配置文件 product.json：" + exception.Message, exception);
        }
    }

    /// <summary>
    /// Accepts only absolute https URIs: an http address, a relative path or the empty default all
    /// fail.
    /// </summary>
    internal static bool IsHttpsAddress(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps;
}

internal sealed class LicensingConfiguration
{
    [JsonPropertyName("activationEndpoint")] public string ActivationEndpoint { get; init; } = "";
    [JsonPropertyName("refreshEndpoint")] public string RefreshEndpoint { get; init; } = "";
    [JsonPropertyName("licensePublicKeyPem")] public string LicensePublicKeyPem { get; init; } = "";
    /// <summary>
    /// Both hour counts stay 0 when absent from the file.
    /// </summary>
    [JsonPropertyName("leaseHours")] public int LeaseHours { get; init; }
    [JsonPropertyName("offlineGraceHours")] public int OfflineGraceHours { get; init; }

    [JsonIgnore]
    public bool IsConfigured =>
        ProductConfiguration.IsHttpsAddress(ActivationEndpoint)
        && ProductConfiguration.IsHttpsAddress(RefreshEndpoint)
        && !string.IsNullOrWhiteSpace(LicensePublicKeyPem);
}

internal sealed class UpdateConfiguration
{
    [JsonPropertyName("manifestEndpoint")] public string ManifestEndpoint { get; init; } = "";
    [JsonPropertyName("publicKeyPem")] public string PublicKeyPem { get; init; } = "";
    [JsonPropertyName("channel")] public string Channel { get; init; } = "";
    [JsonPropertyName("platform")] public string Platform { get; init; } = "";
    [JsonPropertyName("automaticCheck")] public bool AutomaticCheck { get; init; }
    [JsonPropertyName("checkIntervalHours")] public int CheckIntervalHours { get; init; }
    [JsonPropertyName("maximumPackageBytes")] public long MaximumPackageBytes { get; init; }

    [JsonIgnore]
    public bool IsConfigured =>
        ProductConfiguration.IsHttpsAddress(ManifestEndpoint)
        && !string.IsNullOrWhiteSpace(PublicKeyPem);
}
