/*
 * Decides offline whether a stored license token may be used. Verify checks the token's shape and
 * its ECDSA signature against the configured public key before it parses the payload, so unsigned
 * JSON is never read. It then compares product, device and lease length with the constructor's
 * values. Last, it places the current time against the payload's expiry, lease end and offline
 * grace to pick a LicenseState. Base64, JSON and key errors all come back as an Invalid result
 * rather than as exceptions.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace EvbeFen.BilingualManager;

/// <summary>
/// Checks a license token offline: "payload.signature", both Base64URL, where the signature is ECDSA
/// P-256/SHA-256 (IEEE P1363) over the domain prefix plus the payload text, and the payload binds the
/// token to this product and device.
/// </summary>
internal sealed class LicenseTokenVerifier
{
    /// <summary>
    /// Prepended to the payload text before verifying, so a signature over the same text made with
    /// a different prefix does not verify here.
    /// </summary>
    private const string SignatureDomain = "evbefen-license-v1.";
    private readonly string _productId;
    private readonly string _publicKeyPem;
    private readonly TimeSpan _offlineGrace;
    private readonly TimeSpan _lease;

    internal LicenseTokenVerifier(string productId, string publicKeyPem, TimeSpan offlineGrace, TimeSpan lease)
    {
        _productId = productId;
        _publicKeyPem = publicKeyPem;
        _offlineGrace = offlineGrace;
        _lease = lease;
    }

    internal LicenseValidationResult Verify(string? token, DeviceIdentity identity)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return new LicenseValidationResult(LicenseState.Missing, "本机尚未激活，请输入激活码或开始试用。");
        }

        LicensePayload payload;
        try
        {
            // Exactly two parts with a non-empty payload are required: "no-dot" gives one part and
            // "a.b.c" three, so both are Invalid.
            string[] parts = token.Trim().Split('.');
            if (parts.Length != 2 || parts[0].Length == 0)
            {
                return Invalid("许可证格式无效。");
            }

            byte[] signature = Base64UrlDecode(parts[1]);
            // A P-256 signature in P1363 form is r and s at 32 bytes each, so any other length is
            // refused before the key is even read.
            if (signature.Length != 64 || !VerifySignature(_publicKeyPem, SignatureDomain + parts[0], signature))
            {
                return Invalid("许可证签名无效。");
            }

            // Parsed only after the signature passed; a payload of JSON null throws here and is
            // reported as a format error.
            payload = JsonSerializer.Deserialize<LicensePayload>(Base64UrlDecode(parts[0]))
                ?? throw new JsonException("License payload is empty.");
        }
        catch (Exception exception) when (
            exception is FormatException or JsonException or CryptographicException)
        {
            return Invalid("许可证格式无效。");
        }

        if (payload.ProductId != _productId)
        {
            return Invalid("许可证不属于本产品。");
        }
        if (!string.Equals(payload.DeviceHash, identity.DeviceHashHex, StringComparison.OrdinalIgnoreCase)
            || payload.DeviceFingerprintVersion != identity.FingerprintVersion)
        {
            return Invalid("许可证不属于本设备。");
        }
        // Caps the lease a token may carry. With a 72 hour lease, a token issued at 00:00 whose
        // leaseUntil is four days later spans 96 hours and is refused even though its signature is
        // valid.
        if (payload.LeaseUntil - payload.IssuedAt > _lease)
        {
            return Invalid("许可证租约超过允许的时长。");
        }

        DateTimeOffset current = DateTimeOffset.UtcNow;
        // A fixed expiry takes precedence over the lease; a null ExpiresAt means there is no fixed
        // end.
        if (payload.ExpiresAt is { } expiry && current > expiry)
        {
            return new LicenseValidationResult(LicenseState.Expired, "许可证已到期。", payload);
        }
        if (current <= payload.LeaseUntil)
        {
            return new LicenseValidationResult(LicenseState.Active, "许可证有效。", payload);
        }

        // Past the lease but within grace the token still allows use. With leaseUntil at 10:00 and
        // 48 hours of grace, 09:00 two days later gives RequiresOnlineCheck and 10:01 that day
        // gives Expired.
        return current <= payload.LeaseUntil + _offlineGrace
            ? new LicenseValidationResult(LicenseState.RequiresOnlineCheck, "租约已到期，请在离线宽限期内联网续租。", payload)
            : new LicenseValidationResult(LicenseState.Expired, "租约与离线宽限期均已过期，请联网续租。", payload);
    }

    /// <summary>
    /// Checks an ECDSA/SHA-256 signature in IEEE P1363 form over the ASCII of the signed text. It uses
    /// BouncyCastle because Wine's CNG has no ECDSA, so .NET's ECDsa cannot run there.
    /// </summary>
    internal static bool VerifySignature(string publicKeyPem, string signedText, byte[] signature)
    {
        // A PEM that is not an EC public key throws CryptographicException, which Verify turns
        // into the format-invalid result.
        if (new PemReader(new StringReader(publicKeyPem)).ReadObject() is not ECPublicKeyParameters key)
        {
            throw new CryptographicException("公钥不是有效的 ECDSA 公钥。");
        }

        ISigner signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(false, key);
        byte[] message = Encoding.ASCII.GetBytes(signedText);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.VerifySignature(signature);
    }

    internal static string Base64UrlEncode(byte[] value) => Base64Url.EncodeToString(value);

    internal static byte[] Base64UrlDecode(string value) => Base64Url.DecodeFromChars(value);

    private static LicenseValidationResult Invalid(string message) => new(LicenseState.Invalid, message);
}

/// <summary>The signed part of a license token.</summary>
internal sealed class LicensePayload
{
    [JsonPropertyName("productId")] public string ProductId { get; init; } = "";
    [JsonPropertyName("deviceHash")] public string DeviceHash { get; init; } = "";
    [JsonPropertyName("deviceFingerprintVersion")] public string DeviceFingerprintVersion { get; init; } = "";
    [JsonPropertyName("issuedAt")] public DateTimeOffset IssuedAt { get; init; }
    [JsonPropertyName("leaseUntil")] public DateTimeOffset LeaseUntil { get; init; }
    [JsonPropertyName("expiresAt")] public DateTimeOffset? ExpiresAt { get; init; }
}

internal sealed record LicenseValidationResult(LicenseState State, string Message, LicensePayload? Payload = null)
{
    /// <summary>
    /// RequiresOnlineCheck still allows use, so the offline grace period keeps the product usable.
    /// </summary>
    internal bool AllowsUse => State is LicenseState.Active or LicenseState.RequiresOnlineCheck;
}
