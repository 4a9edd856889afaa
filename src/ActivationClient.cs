/*
 * Talks to the online licensing service for three operations (activating with a code, starting a
 * trial and renewing a lease) and hands back a token only after the local verifier accepts it.
 * ActivateAsync, StartTrialAsync and RefreshAsync each build a request object with the device
 * identity and a fresh random nonce. All three then share RequestLicenseAsync, which posts JSON,
 * reads a size-capped body, turns server errors and transport failures into ActivationException,
 * and verifies the returned token for the same device. Activation codes are checked offline first
 * against a two-character SHA-256 checksum in a custom Base32 alphabet.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace EvbeFen.BilingualManager;

internal sealed class ActivationClient : IDisposable
{
    /// <summary>
    /// Cap on response bytes, checked against the declared Content-Length and again while the body
    /// streams in.
    /// </summary>
    private const int MaximumResponseBytes = 1000000;

    /// <summary>
    /// A 32-symbol alphabet that omits I, O, 0 and 1; it must stay identical to the character class
    /// in the activation-code regex, or valid checksums stop matching.
    /// </summary>
    private const string ActivationCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly Uri _endpoint;
    private readonly Uri _trialEndpoint;
    private readonly Uri _refreshEndpoint;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient, so Dispose leaves a caller-supplied
    /// client alone.
    /// </summary>
    private readonly bool _ownsClient;
    private readonly LicenseTokenVerifier _verifier;
    private readonly string _productId;
    private readonly string _version;

    internal ActivationClient(ProductConfiguration product, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        // Both endpoints must be absolute HTTPS URIs; anything else fails at construction rather
        // than at the first request.
        if (!Uri.TryCreate(product.Licensing.ActivationEndpoint, UriKind.Absolute, out Uri? endpoint) ||
            endpoint is null ||
            endpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("在线激活地址必须是有效的 HTTPS 地址。");
        }

        _endpoint = endpoint;
        _trialEndpoint = new Uri(_endpoint.AbsoluteUri.TrimEnd('/') + "/trial", UriKind.Absolute);
        if (!Uri.TryCreate(product.Licensing.RefreshEndpoint, UriKind.Absolute, out Uri? refresh) ||
            refresh is null ||
            refresh.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("在线续租地址必须是有效的 HTTPS 地址。");
        }

        _refreshEndpoint = refresh;
        _productId = product.ProductId;
        _version = product.Version;
        // Negative grace hours clamp to zero; lease hours pass through as configured.
        _verifier = new LicenseTokenVerifier(
            product.ProductId,
            product.Licensing.LicensePublicKeyPem,
            TimeSpan.FromHours(Math.Max(0, product.Licensing.OfflineGraceHours)),
            TimeSpan.FromHours(product.Licensing.LeaseHours));
        _ownsClient = httpClient is null;
        // A client created here refuses redirects and decompresses gzip and deflate responses.
        _httpClient = httpClient ?? new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        });
        // This also applies to injected clients, and HttpClient rejects a Timeout change once it
        // has sent a request, so a supplied client must be unused. An expired timeout surfaces as
        // the timeout ActivationException below.
        _httpClient.Timeout = TimeSpan.FromSeconds(20);
    }

    internal async Task<ActivationResult> ActivateAsync(
        string licenseKey,
        DeviceIdentity identity,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseKey);
        // The code is trimmed, upper-cased and checksum-checked before any network call, so a
        // mistyped code fails locally.
        if (!TryNormalizeActivationCode(licenseKey, out string licenseKeyUppercased))
        {
            throw new ActivationException("激活码格式错误，请检查后重新输入。");
        }

        ActivationRequest request = new()
        {
            SchemaVersion = 2,
            ProductId = _productId,
            ProductVersion = _version,
            LicenseKey = licenseKeyUppercased,
            DeviceCode = identity.DeviceCode,
            DeviceHash = identity.DeviceHashHex,
            DeviceFingerprintVersion = identity.FingerprintVersion,
            Nonce = LicenseTokenVerifier.Base64UrlEncode(RandomNumberGenerator.GetBytes(24))
        };

        return await RequestLicenseAsync(_endpoint, request, identity, cancellationToken);
    }

    internal async Task<ActivationResult> RefreshAsync(
        string licenseToken,
        DeviceIdentity identity,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseToken);
        // Renewal sends the stored token instead of an activation code and omits the device code,
        // but keeps the device hash and fingerprint version.
        LeaseRequest request = new()
        {
            SchemaVersion = 2,
            ProductId = _productId,
            ProductVersion = _version,
            LicenseToken = licenseToken,
            DeviceHash = identity.DeviceHashHex,
            DeviceFingerprintVersion = identity.FingerprintVersion,
            Nonce = LicenseTokenVerifier.Base64UrlEncode(RandomNumberGenerator.GetBytes(24))
        };

        return await RequestLicenseAsync(_refreshEndpoint, request, identity, cancellationToken);
    }

    internal async Task<ActivationResult> StartTrialAsync(
        DeviceIdentity identity,
        CancellationToken cancellationToken = default)
    {
        // Trials carry only product and device data, with no code or token.
        TrialRequest request = new()
        {
            SchemaVersion = 2,
            ProductId = _productId,
            ProductVersion = _version,
            DeviceCode = identity.DeviceCode,
            DeviceHash = identity.DeviceHashHex,
            DeviceFingerprintVersion = identity.FingerprintVersion,
            Nonce = LicenseTokenVerifier.Base64UrlEncode(RandomNumberGenerator.GetBytes(24))
        };
        return await RequestLicenseAsync(_trialEndpoint, request, identity, cancellationToken);
    }

    private async Task<ActivationResult> RequestLicenseAsync(
        Uri endpoint,
        object request,
        DeviceIdentity identity,
        CancellationToken cancellationToken)
    {
        try
        {
            using HttpRequestMessage message = new(HttpMethod.Post, endpoint)
            {
                Content = JsonContent.Create(request)
            };
            using HttpResponseMessage response = await _httpClient.SendAsync(
                message,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            // The body is read before the status check so that an error response can supply its
            // own message.
            string body = await ReadBoundedBodyAsync(response.Content, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Uses the server's message when one can be parsed; otherwise a generic text with
                // the numeric status, such as 403.
                throw new ActivationException(
                    TryReadError(body) ?? $"在线授权失败（HTTP {(int)response.StatusCode}）。");
            }

            ActivationResponse result;
            try
            {
                result = JsonSerializer.Deserialize<ActivationResponse>(body) ??
                    throw new JsonException("Activation response is empty.");
            }
            catch (JsonException exception)
            {
                throw new ActivationException("授权服务返回了无法识别的数据。", exception);
            }

            // A successful HTTP reply is not enough. The token must pass the verifier for this
            // identity, or the call throws and callers never store it.
            LicenseValidationResult validation = _verifier.Verify(
                result.LicenseToken,
                identity);
            if (!validation.AllowsUse)
            {
                throw new ActivationException("授权服务返回的许可证未通过本机验证：" + validation.Message);
            }

            return new ActivationResult(result.LicenseToken, validation);
        }
        catch (ActivationException)
        {
            // ActivationExceptions raised above pass out unchanged rather than being wrapped
            // again.
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ActivationException("连接在线授权服务超时，请检查网络后重试。", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new ActivationException(
                "无法安全连接在线授权服务，请检查网络、系统时间和 TLS 证书后重试。",
                exception);
        }
        catch (IOException exception)
        {
            throw new ActivationException("读取在线授权响应失败，请重试。", exception);
        }
    }

    /// <summary>
    /// Copies at most MaximumResponseBytes and decodes them as UTF-8. The header check rejects an
    /// oversized declared length early, and the running count covers bodies with no length or an
    /// inaccurate one.
    /// </summary>
    private static async Task<string> ReadBoundedBodyAsync(
        HttpContent content,
        CancellationToken cancellationToken)
    {
        if (content.Headers.ContentLength is > MaximumResponseBytes)
        {
            throw new ActivationException("授权服务返回的数据过大。");
        }

        await using Stream source = await content.ReadAsStreamAsync(cancellationToken);
        using MemoryStream destination = new();
        byte[] buffer = new byte[8192];
        while (true)
        {
            int read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }

            // Example: with 995,000 bytes stored, an 8,192-byte read would reach 1,003,192, which
            // exceeds the cap, so it throws before writing.
            if (destination.Length + read > MaximumResponseBytes)
            {
                throw new ActivationException("授权服务返回的数据过大。");
            }

            destination.Write(buffer, 0, read);
        }

        // GetBuffer avoids a copy; the buffer can be longer than the data, hence the explicit
        // Length.
        return Encoding.UTF8.GetString(destination.GetBuffer(), 0, checked((int)destination.Length));
    }

    /// <summary>
    /// Accepts an NBY1 or NBPF prefix followed by seven dash-separated groups of four alphabet
    /// characters. The out value is set even when the result is false.
    /// </summary>
    private static bool TryNormalizeActivationCode(string? value, out string normalized)
    {
        normalized = (value ?? "").Trim().ToUpperInvariant();
        Match match = Regex.Match(
            normalized,
            @"\A(?<prefix>NBY1|NBPF)-(?<payload>[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{4}(?:-[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{4}){6})\z",
            RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return false;
        }

        string prefix = match.Groups["prefix"].Value;
        string bodyCharacters = match.Groups["payload"].Value.Replace(
            "-",
            string.Empty,
            StringComparison.Ordinal);
        // The 28 payload characters split into 26 data characters and a final 2-character
        // checksum.
        string payloadPart = bodyCharacters[..26];
        string providedChecksum = bodyCharacters[26..];
        string checksumSource = prefix + payloadPart;
        byte[] sourceBytes = Encoding.ASCII.GetBytes(checksumSource);
        byte[] digest = SHA256.HashData(sourceBytes);
        // The expected checksum is the first two Base32 symbols of SHA-256 over the ASCII prefix
        // plus the 26 data characters, with no dashes.
        string expectedChecksum = Base32Encode(digest)[..2];
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(providedChecksum),
            Encoding.ASCII.GetBytes(expectedChecksum));
    }

    /// <summary>
    /// Emits one symbol per 5 bits, most significant bits first. A 32-byte SHA-256 digest gives
    /// (256+4)/5 = 52 symbols, the last one padded with zero bits.
    /// </summary>
    private static string Base32Encode(ReadOnlySpan<byte> bytes)
    {
        const string Alphabet = ActivationCodeAlphabet;
        StringBuilder builder = new((bytes.Length * 8 + 4) / 5);
        int value = 0;
        int bits = 0;
        foreach (byte item in bytes)
        {
            // Only the pending low bits matter, because the & 31 mask discards the high bits that
            // shift out of the int. Example: a first byte 0xFF emits index 31, the alphabet's last
            // symbol, and leaves 3 bits pending.
            value = (value << 8) | item;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                builder.Append(Alphabet[(value >> bits) & 31]);
            }
        }

        if (bits > 0)
        {
            // The 1 to 4 leftover bits are shifted left to fill a final 5-bit group.
            builder.Append(Alphabet[(value << (5 - bits)) & 31]);
        }

        return builder.ToString();
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// Returns null for a non-JSON body or a blank message, so the caller falls back to its
    /// status-code text. Otherwise it trims the message, cuts it to 300 characters and rewrites its
    /// terminology.
    /// </summary>
    private static string? TryReadError(string body)
    {
        try
        {
            string? message = JsonSerializer
                .Deserialize<ActivationErrorResponse>(body)?.Message?.Trim();
            return string.IsNullOrWhiteSpace(message)
                ? null
                : NormalizeActivationCodeTerminology(message[..Math.Min(message.Length, 300)]);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces the Chinese license-key wordings, and the English phrase in any case, with the
    /// activation-code term; for example, "Invalid License  Key" becomes "Invalid 激活码".
    /// </summary>
    private static string NormalizeActivationCodeTerminology(string message)
    {
        string localized = Regex.Replace(
            message,
            @"许可证\s*(?:密钥|秘钥)|许可\s*(?:密钥|秘钥)",
            "激活码",
            RegexOptions.CultureInvariant);
        return Regex.Replace(
            localized,
            @"license\s+key",
            "激活码",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}

/// <summary>结构化授权结果。</summary>
internal sealed record ActivationResult(string LicenseToken, LicenseValidationResult Validation);
/// <summary>
/// The JSON names on these request classes are the wire contract with the service; changing a name
/// string changes what the server receives.
/// </summary>
internal sealed class ActivationRequest
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("productId")] public string ProductId { get; init; } = "";
    [JsonPropertyName("productVersion")] public string ProductVersion { get; init; } = "";
    [JsonPropertyName("licenseKey")] public string LicenseKey { get; init; } = "";
    [JsonPropertyName("deviceCode")] public string DeviceCode { get; init; } = "";
    [JsonPropertyName("deviceHash")] public string DeviceHash { get; init; } = "";
    [JsonPropertyName("deviceFingerprintVersion")] public string DeviceFingerprintVersion { get; init; } = "";
    [JsonPropertyName("nonce")] public string Nonce { get; init; } = "";
}

/// <summary>
/// Only licenseToken is read. A missing field leaves an empty string, which then goes to the
/// verifier.
/// </summary>
internal sealed class ActivationResponse
{
    [JsonPropertyName("licenseToken")] public string LicenseToken { get; init; } = "";
}

internal sealed class TrialRequest
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("productId")] public string ProductId { get; init; } = "";
    [JsonPropertyName("productVersion")] public string ProductVersion { get; init; } = "";
    [JsonPropertyName("deviceCode")] public string DeviceCode { get; init; } = "";
    [JsonPropertyName("deviceHash")] public string DeviceHash { get; init; } = "";
    [JsonPropertyName("deviceFingerprintVersion")] public string DeviceFingerprintVersion { get; init; } = "";
    [JsonPropertyName("nonce")] public string Nonce { get; init; } = "";
}

internal sealed class LeaseRequest
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("productId")] public string ProductId { get; init; } = "";
    [JsonPropertyName("productVersion")] public string ProductVersion { get; init; } = "";
    [JsonPropertyName("licenseToken")] public string LicenseToken { get; init; } = "";
    [JsonPropertyName("deviceHash")] public string DeviceHash { get; init; } = "";
    [JsonPropertyName("deviceFingerprintVersion")] public string DeviceFingerprintVersion { get; init; } = "";
    [JsonPropertyName("nonce")] public string Nonce { get; init; } = "";
}

internal sealed class ActivationErrorResponse
{
    [JsonPropertyName("message")] public string? Message { get; init; }
}
/// <summary>
/// Carries a message for display and keeps any underlying failure as InnerException.
/// </summary>
internal sealed class ActivationException : Exception
{
    internal ActivationException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
