/*
 * Defines the JSON snapshot that ActivationService.WriteRuntimeBootstrap serializes. The attribute
 * strings fix the field names, so renaming a C# property leaves the file format unchanged, but
 * editing a name string changes it.
 */
using System.Text.Json.Serialization;

namespace EvbeFen.BilingualManager;

/// <summary>
/// 运行宿主在离线时使用的最小授权快照。
/// </summary>
internal sealed class RuntimeLicenseBootstrap
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("productId")] public string ProductId { get; init; } = "";
    [JsonPropertyName("productVersion")] public string ProductVersion { get; init; } = "";
    [JsonPropertyName("licenseToken")] public string LicenseToken { get; init; } = "";
    [JsonPropertyName("deviceCode")] public string DeviceCode { get; init; } = "";
    [JsonPropertyName("deviceHash")] public string DeviceHash { get; init; } = "";
    [JsonPropertyName("deviceFingerprintVersion")] public string DeviceFingerprintVersion { get; init; } = "";
    [JsonPropertyName("refreshEndpoint")] public string RefreshEndpoint { get; init; } = "";
    [JsonPropertyName("licensePublicKeyPem")] public string LicensePublicKeyPem { get; init; } = "";
    /// <summary>
    /// Both hour values are copied from configuration as they stand; grace hours are not clamped
    /// here.
    /// </summary>
    [JsonPropertyName("leaseHours")] public int LeaseHours { get; init; }
    [JsonPropertyName("offlineGraceHours")] public int OfflineGraceHours { get; init; }
    /// <summary>
    /// Set to the current UTC time each time the snapshot is rebuilt.
    /// </summary>
    [JsonPropertyName("generatedAtUtc")] public DateTimeOffset GeneratedAtUtc { get; init; }
}
