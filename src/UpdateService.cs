/*
 * Checks a signed online manifest for a newer release, then downloads and verifies its installer
 * into a per-version staging folder. CheckAsync sends product, version, channel and platform as
 * query parameters, reads a size-capped body, checks the envelope signature, validates the inner
 * manifest against the configured product and compares versions with SemanticVersion.
 * DownloadAndStageAsync takes such a manifest, streams the package while enforcing the signed size
 * and SHA-256, and gives it the executable name only after both match. Each successful check,
 * including an HTTP 204 reply, stores a timestamp through UpdateCheckStateStore, and
 * ShouldCheckAutomatically reads that timestamp to space out automatic checks. Network, I/O, JSON
 * and cryptographic failures reach callers wrapped in UpdateException, while cancellation by the
 * caller passes through unchanged.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace EvbeFen.BilingualManager;

/// <summary>
/// Holds one HttpClient for both the manifest request and the package download, so the timeout and
/// redirect handling set in the constructor apply to both.
/// </summary>
internal sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Caps both the raw HTTP body and the decoded signed payload, which keeps a hostile or broken
    /// server from forcing an unbounded allocation.
    /// </summary>
    private const int MaximumManifestBytes = 256_000;
    /// <summary>
    /// Prepended to the payload text before signature verification, so the signature has to cover
    /// this exact prefix followed by the payload.
    /// </summary>
    private const string SignatureDomain = "evbefen-update-v1.";
    private readonly ProductConfiguration _product;
    private readonly Uri _manifestEndpoint;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor built the client itself, so Dispose never disposes a client
    /// that the caller passed in.
    /// </summary>
    private readonly bool _ownsClient;
    private readonly UpdateCheckStateStore _stateStore;

    /// <summary>
    /// Throws InvalidOperationException when updates are not configured or the manifest endpoint is
    /// not an absolute URI, so a constructed instance always has a usable endpoint.
    /// </summary>
    internal UpdateService(
        ProductConfiguration product,
        HttpClient? httpClient = null,
        string? stateRoot = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        if (!product.Updates.IsConfigured
            || !Uri.TryCreate(product.Updates.ManifestEndpoint, UriKind.Absolute, out var manifestEndpoint))
        {
            throw new InvalidOperationException("在线更新服务尚未完成安全配置。");
        }
        _product = product;
        _manifestEndpoint = manifestEndpoint;
        _ownsClient = httpClient is null;
        // With AllowAutoRedirect off, a 3xx reply comes back to this code unfollowed, and
        // IsRedirect then rejects it.
        _httpClient = httpClient ?? new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        });
        // This sets the timeout on an injected client as well, so a caller-supplied client ends up
        // with the same 25-second limit.
        _httpClient.Timeout = TimeSpan.FromSeconds(25);
        _stateStore = new UpdateCheckStateStore(stateRoot);
    }

    /// <summary>
    /// Returns false when automatic checks are off. Otherwise it returns true when no earlier check
    /// is recorded, or when the stored state could not be read, which also yields a null timestamp.
    /// </summary>
    internal bool ShouldCheckAutomatically(DateTimeOffset? now = null)
    {
        if (!_product.Updates.AutomaticCheck)
        {
            return false;
        }
        var lastChecked = _stateStore.Read().LastCheckedAtUtc;
        var current = now ?? DateTimeOffset.UtcNow;
        // A stored time more than five minutes in the future counts as clock trouble and forces a
        // check. With a 24-hour interval, a check at 09:00 is due again from 09:00 on the next
        // day.
        return lastChecked is null
            || lastChecked > current.AddMinutes(5)
            || current - lastChecked >= TimeSpan.FromHours(_product.Updates.CheckIntervalHours);
    }

    /// <summary>
    /// Returns Available only when the signed version is strictly newer than the product version.
    /// An equal or older version, or a 204 reply, returns UpToDate.
    /// </summary>
    internal async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var uri = BuildManifestUri();
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.UserAgent.ParseAdd("EvbeFen-Bilingual/" + _product.Version);
            using var response = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A 204 is taken to mean that no newer manifest exists, so it is recorded as a
            // successful check without any signature to verify.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                _stateStore.RecordSuccessfulCheck();
                return UpdateCheckResult.UpToDate(_product.Version);
            }
            if (IsRedirect(response.StatusCode))
            {
                throw new UpdateException("更新检测服务返回了未允许的重定向。");
            }
            // The body is read under the size cap before the status code is judged, so even an
            // error reply cannot exceed MaximumManifestBytes.
            var body = await ReadBoundedAsync(response.Content, MaximumManifestBytes, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new UpdateException($"更新检测失败（HTTP {(int)response.StatusCode}）。");
            }
            // The check time is recorded only after the signature and the manifest have both
            // passed, so a rejected manifest leaves the next automatic check due.
            var manifest = VerifyEnvelope(body);
            _stateStore.RecordSuccessfulCheck();
            var current = SemanticVersion.Parse(_product.Version);
            return SemanticVersion.Parse(manifest.Version).CompareTo(current) > 0
                ? UpdateCheckResult.Available(_product.Version, manifest)
                : UpdateCheckResult.UpToDate(_product.Version);
        }
        catch (UpdateException)
        {
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation that the caller did not request comes from the client timeout and is
            // reported as one. When the caller's own token fires, the exception is not caught
            // here.
            throw new UpdateException("连接更新服务超时，请稍后重试。", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new UpdateException("无法安全连接更新服务，请检查网络和 TLS 证书。", exception);
        }
        catch (IOException exception)
        {
            throw new UpdateException("读取更新数据失败，请重试。", exception);
        }
        catch (JsonException exception)
        {
            throw new UpdateException("更新服务返回了无法识别的数据。", exception);
        }
        catch (CryptographicException exception)
        {
            throw new UpdateException("更新清单签名验证失败。", exception);
        }
    }

    /// <summary>
    /// Validates the manifest again here because this method accepts any manifest instance, not
    /// only one returned by CheckAsync. This call also normalises the hash to uppercase.
    /// </summary>
    internal async Task<StagedUpdate> DownloadAndStageAsync(
        UpdateManifest manifest,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ValidateManifest(manifest);
        // The version string is passed through SafeVersionDirectory first, so it cannot add path
        // separators or parent segments to the staging path.
        var versionRoot = Path.Combine(SelfUpdateInstaller.UpdateRoot, "packages", SafeVersionDirectory(manifest.Version));
        Directory.CreateDirectory(versionRoot);
        var packagePath = Path.Combine(versionRoot, "installer.exe.download");
        var stagedExecutable = Path.Combine(versionRoot, "EvbeFen.BilingualManager.exe");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, manifest.DownloadUrl);
            using var response = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (IsRedirect(response.StatusCode))
            {
                throw new UpdateException("更新下载返回了未允许的重定向。");
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new UpdateException($"更新包下载失败（HTTP {(int)response.StatusCode}）。");
            }
            // A Content-Length header that disagrees with the signed size fails early, before any
            // bytes are written. Without the header, the loop below enforces the same limits.
            if (response.Content.Headers.ContentLength is { } contentLength
                && (contentLength != manifest.SizeBytes || contentLength > _product.Updates.MaximumPackageBytes))
            {
                throw new UpdateException("更新包大小与已签名清单不一致。");
            }
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using (var destination = new FileStream(
                packagePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                long total = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }
                    total += read;
                    // The limit is checked before each write, so the file never holds more than
                    // the signed size. The hash only covers bytes that have also been written to
                    // disk.
                    if (total > manifest.SizeBytes || total > _product.Updates.MaximumPackageBytes)
                    {
                        throw new UpdateException("更新包超过已签名的大小限制。");
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    // Percent is based on the signed size, and Math.Max guards against division by
                    // zero. For example, 2,500,000 of 10,000,000 bytes reports 25.
                    progress?.Report((int)Math.Min(100, total * 100 / Math.Max(1, manifest.SizeBytes)));
                }
                // FlushAsync empties the stream's buffer to the OS, and Flush(true) then asks the
                // OS to commit the data to disk before the hash is compared.
                await destination.FlushAsync(cancellationToken);
                destination.Flush(flushToDisk: true);
                // Catches a stream that ended early. An overlong stream has already been stopped
                // inside the loop.
                if (total != manifest.SizeBytes)
                {
                    throw new UpdateException("更新包下载不完整。");
                }
                // Both sides are 32 bytes: the manifest hash matched 64 hex digits and the
                // computed hash is SHA-256. The comparison is byte-wise, so letter case does not
                // matter.
                if (!CryptographicOperations.FixedTimeEquals(
                    hash.GetHashAndReset(), Convert.FromHexString(manifest.Sha256)))
                {
                    throw new UpdateException("更新包 SHA-256 校验失败，已拒绝安装。");
                }
            }
            // The rename happens only after the file handle is closed and both checks have passed,
            // so the executable name is given only to verified bytes.
            File.Move(packagePath, stagedExecutable, overwrite: true);
            // Hashes the file again under its final name. The result is uppercase hex from
            // Convert.ToHexString, the same case ValidateManifest gives the manifest hash.
            var executableHex = await ComputeSha256Async(stagedExecutable, cancellationToken);
            progress?.Report(100);
            return new StagedUpdate(manifest, stagedExecutable, executableHex);
        }
        catch (UpdateException)
        {
            // Each failure path removes both the partial download and any staged executable, so no
            // unverified file is left for a later install step.
            TryDelete(packagePath);
            TryDelete(stagedExecutable);
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            TryDelete(packagePath);
            TryDelete(stagedExecutable);
            throw new UpdateException("更新包下载超时，请稍后重试。", exception);
        }
        catch (HttpRequestException exception)
        {
            TryDelete(packagePath);
            TryDelete(stagedExecutable);
            throw new UpdateException("无法安全下载更新包，请检查网络和 TLS 证书。", exception);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException)
        {
            TryDelete(packagePath);
            TryDelete(stagedExecutable);
            throw new UpdateException("更新程序保存或校验失败。", exception);
        }
    }

    private Uri BuildManifestUri()
    {
        var separator = string.IsNullOrEmpty(_manifestEndpoint.Query) ? "?" : "&";
        var query = string.Join("&", new Dictionary<string, string>
        {
            ["productId"] = _product.ProductId,
            ["currentVersion"] = _product.Version,
            ["channel"] = _product.Updates.Channel,
            ["platform"] = _product.Updates.Platform
        }.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        return new Uri(_manifestEndpoint + separator + query);
    }

    /// <summary>
    /// The order matters: envelope shape, then signature length, then signature, and only after
    /// that is the payload decoded and parsed. As a result, unsigned content never reaches the
    /// manifest deserializer.
    /// </summary>
    private UpdateManifest VerifyEnvelope(string body)
    {
        var envelope = JsonSerializer.Deserialize<UpdateEnvelope>(body)
            ?? throw new UpdateException("更新清单为空。");
        if (envelope.SchemaVersion != 1 || string.IsNullOrWhiteSpace(envelope.Payload)
            || string.IsNullOrWhiteSpace(envelope.Signature))
        {
            throw new UpdateException("更新清单封装格式无效。");
        }
        var signature = LicenseTokenVerifier.Base64UrlDecode(envelope.Signature);
        if (signature.Length != 64)
        {
            throw new UpdateException("更新清单签名长度无效。");
        }
        // The signature covers the base64url payload text as received, not its decoded bytes, so
        // the payload string must not be re-encoded before this call.
        if (!LicenseTokenVerifier.VerifySignature(_product.Updates.PublicKeyPem, SignatureDomain + envelope.Payload, signature))
        {
            throw new UpdateException("更新清单未通过 ECDSA 签名验证。");
        }
        var payloadBytes = LicenseTokenVerifier.Base64UrlDecode(envelope.Payload);
        // Applies the same cap as the HTTP body to the decoded payload that is about to be parsed.
        if (payloadBytes.Length > MaximumManifestBytes)
        {
            throw new UpdateException("已签名更新清单过大。");
        }
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(payloadBytes)
            ?? throw new UpdateException("已签名更新清单为空。");
        ValidateManifest(manifest);
        return manifest;
    }

    /// <summary>
    /// Checks that the manifest matches the configured product, channel and platform and that its
    /// version parses. It throws UpdateException on any mismatch and changes only the Sha256
    /// property.
    /// </summary>
    private void ValidateManifest(UpdateManifest manifest)
    {
        if (manifest.SchemaVersion != 1
            || manifest.ProductId != _product.ProductId
            || manifest.Channel != _product.Updates.Channel
            || manifest.Platform != _product.Updates.Platform)
        {
            throw new UpdateException("更新清单与当前产品、通道或平台不匹配。");
        }
        // Called only for its validation, since Parse throws UpdateException on a version that
        // does not match the pattern or overflows an int.
        SemanticVersion.Parse(manifest.Version);
        var hash = manifest.Sha256;
        // Requires an https URL whose path ends in .exe and has no query or fragment, a 64-digit
        // hex hash, and a size from 1,000,000 bytes up to the configured maximum. The publish time
        // must be set and no more than 24 hours ahead of the local clock.
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri)
            || downloadUri.Scheme != Uri.UriSchemeHttps
            || !downloadUri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(downloadUri.Query) || !string.IsNullOrEmpty(downloadUri.Fragment)
            || string.IsNullOrWhiteSpace(hash)
            || !Regex.IsMatch(hash, "^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant)
            || manifest.SizeBytes is < 1_000_000 || manifest.SizeBytes > _product.Updates.MaximumPackageBytes
            || manifest.PublishedAtUtc == default
            || manifest.PublishedAtUtc > DateTimeOffset.UtcNow.AddHours(24))
        {
            throw new UpdateException("已签名更新清单的地址、哈希、大小或时间无效。");
        }
        // Uppercasing lets the hash be compared directly with the uppercase hex strings that
        // ComputeSha256Async returns.
        manifest.Sha256 = hash.ToUpperInvariant();
    }

    /// <summary>
    /// Opens the file with FileShare.Read, so other readers are allowed but writers are blocked
    /// while the hash is computed. Returns uppercase hex with no separators.
    /// </summary>
    internal static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    /// <summary>
    /// Enforces the limit twice: once from Content-Length before reading, and again on the running
    /// total, for replies without the header or with a false one.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(
        HttpContent content, int maximumBytes, CancellationToken cancellationToken)
    {
        if (content.Headers.ContentLength is { } length && length > maximumBytes)
        {
            throw new UpdateException("更新服务返回的数据过大。");
        }
        await using var source = await content.ReadAsStreamAsync(cancellationToken);
        using var destination = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }
            // The total is checked before each write. For example, with a 256,000-byte cap,
            // 250,000 bytes buffered plus an 8,192-byte read gives 258,192 and throws.
            if (destination.Length + read > maximumBytes)
            {
                throw new UpdateException("更新服务返回的数据过大。");
            }
            destination.Write(buffer, 0, read);
        }
        return Encoding.UTF8.GetString(destination.ToArray());
    }

    /// <summary>
    /// Covers the whole 3xx range, including 304, so any of these replies is rejected.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode statusCode)
    {
        var code = (int)statusCode;
        return code is >= 300 and <= 399;
    }

    /// <summary>
    /// Replaces every character other than letters, digits, dot, underscore and hyphen. For
    /// example, 1.2.0+build.5 becomes 1.2.0_build.5.
    /// </summary>
    private static string SafeVersionDirectory(string version)
    {
        return Regex.Replace(version, @"[^A-Za-z0-9._-]", "_");
    }

    /// <summary>
    /// Swallows every error so that cleanup inside a catch block cannot replace the exception being
    /// rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _httpClient.Dispose();
        }
    }
}

/// <summary>
/// Outer JSON wrapper. Payload is the base64url manifest text, and Signature is base64url text that
/// must decode to 64 bytes.
/// </summary>
internal sealed class UpdateEnvelope
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("payload")] public string Payload { get; init; } = "";
    [JsonPropertyName("signature")] public string Signature { get; init; } = "";
}

/// <summary>
/// Signed release description. Its fields are checked against the product configuration by
/// ValidateManifest before any download.
/// </summary>
internal sealed class UpdateManifest
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
    [JsonPropertyName("productId")] public string ProductId { get; init; } = "";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("channel")] public string Channel { get; init; } = "";
    [JsonPropertyName("platform")] public string Platform { get; init; } = "";
    [JsonPropertyName("publishedAtUtc")] public DateTimeOffset PublishedAtUtc { get; init; }
    [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; init; } = "";
    /// <summary>
    /// Sha256 has a setter because ValidateManifest rewrites the hash in uppercase after it passes
    /// the hex check.
    /// </summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; init; }
    [JsonPropertyName("mandatory")] public bool Mandatory { get; init; }
    [JsonPropertyName("releaseNotesZh")] public string ReleaseNotesZh { get; init; } = "";
    [JsonPropertyName("releaseNotesEn")] public string ReleaseNotesEn { get; init; } = "";
}

/// <summary>
/// Manifest is non-null exactly when HasUpdate is true, because the two factory methods are the
/// only ones this code uses.
/// </summary>
internal sealed record UpdateCheckResult(bool HasUpdate, string CurrentVersion, UpdateManifest? Manifest)
{
    internal static UpdateCheckResult Available(string currentVersion, UpdateManifest manifest)
        => new(true, currentVersion, manifest);

    internal static UpdateCheckResult UpToDate(string currentVersion)
        => new(false, currentVersion, null);
}

/// <summary>
/// ExecutableSha256 is the uppercase hex hash of the file at ExecutablePath after the rename.
/// </summary>
internal sealed record StagedUpdate(UpdateManifest Manifest, string ExecutablePath, string ExecutableSha256);

/// <summary>
/// Semantic Versioning comparison for release-number ordering. Pre-release metadata sorts older than the
/// same release number.
/// </summary>
internal sealed class SemanticVersion : IComparable<SemanticVersion>
{
    /// <summary>
    /// Major and minor are required and patch is optional, with no leading zeros in these three. A
    /// pre-release is captured, while build metadata after + is matched and then ignored.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^(?<major>0|[1-9]\d*)\.(?<minor>0|[1-9]\d*)(?:\.(?<patch>0|[1-9]\d*))?(?:-(?<pre>[0-9A-Za-z.-]+))?(?:\+[0-9A-Za-z.-]+)?$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private readonly string? _preRelease;
    private SemanticVersion(int major, int minor, int patch, string? preRelease) => (Major, Minor, Patch, _preRelease) = (major, minor, patch, preRelease);
    internal int Major { get; }
    internal int Minor { get; }
    internal int Patch { get; }
    internal static SemanticVersion Parse(string value)
    {
        // A null or blank value fails the match and is reported through UpdateException, like any
        // other invalid version.
        var match = Pattern.Match(value?.Trim() ?? "");
        if (!match.Success
            || !int.TryParse(match.Groups["major"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(match.Groups["minor"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || match.Groups["patch"].Success && !int.TryParse(match.Groups["patch"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            throw new UpdateException("更新版本号无效：" + value);
        }
        // The patch already passed TryParse above, so this parse cannot overflow. A missing patch
        // means 0, which makes 1.2 equal to 1.2.0.
        var patch = match.Groups["patch"].Success ? int.Parse(match.Groups["patch"].Value) : 0;
        return new SemanticVersion(major, minor, patch, match.Groups["pre"].Success ? match.Groups["pre"].Value : null);
    }
    public int CompareTo(SemanticVersion? other)
    {
        if (other is null) return 1;
        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;
        // A release sorts after its own pre-release. For example, 1.2.0 > 1.2.0-beta. Two
        // pre-releases are then compared identifier by identifier: numbers by value and before
        // words, words by ordinal string order, and a shorter list first when the rest are equal.
        if (_preRelease is null && other._preRelease is not null) return 1;
        if (_preRelease is not null && other._preRelease is null) return -1;
        var mine = (_preRelease ?? "").Split('.');
        var theirs = (other._preRelease ?? "").Split('.');
        for (var i = 0; result == 0 && i < mine.Length && i < theirs.Length; i++)
        {
            // Empty identifiers, as in a..b, count as words. Digit strings of different lengths
            // are ordered by length and equal lengths ordinally, so beta.2 sorts before beta.10.
            var mineIsNumber = mine[i].Length > 0 && mine[i].All(char.IsAsciiDigit);
            var theirsIsNumber = theirs[i].Length > 0 && theirs[i].All(char.IsAsciiDigit);
            result = mineIsNumber != theirsIsNumber ? (mineIsNumber ? -1 : 1)
                : mineIsNumber && mine[i].Length != theirs[i].Length ? mine[i].Length.CompareTo(theirs[i].Length)
                : string.CompareOrdinal(mine[i], theirs[i]);
        }
        // With all shared identifiers equal, the longer list is newer, so alpha sorts before
        // alpha.1.
        return result != 0 ? result : mine.Length.CompareTo(theirs.Length);
    }
}

/// <summary>Persists only the timestamp of successful update checks.</summary>
internal sealed class UpdateCheckStateStore
{
    private readonly string _path;
    internal UpdateCheckStateStore(string? root = null)
    {
        // Without an explicit root, state is kept under the local application data folder, in a
        // fixed subfolder.
        root ??= Path.Combine(AppPaths.LocalApplicationData, "GriptapeNodesBilingual", "updates");
        _path = Path.Combine(root, "check-state.json");
    }
    /// <summary>
    /// Any missing, unreadable or malformed file gives a fresh state with no timestamp, which makes
    /// ShouldCheckAutomatically report a check as due.
    /// </summary>
    internal UpdateCheckState Read()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<UpdateCheckState>(File.ReadAllText(_path)) ?? new UpdateCheckState()
                : new UpdateCheckState();
        }
        catch
        {
            return new UpdateCheckState();
        }
    }
    /// <summary>
    /// Writes to a uniquely named temp file and moves it over the target, so Read sees either the
    /// old content or the new content in full. The finally block removes the temp file if the move
    /// did not happen.
    /// </summary>
    internal void RecordSuccessfulCheck()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tempFile = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(tempFile, JsonSerializer.Serialize(new UpdateCheckState { LastCheckedAtUtc = DateTimeOffset.UtcNow }));
            File.Move(tempFile, _path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
        }
    }
}
