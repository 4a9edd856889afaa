/*
 * Keeps the locally stored license token and the runtime bootstrap snapshot in step with
 * verification results. Each operation starts from, or ends in, a verified status: GetStatus
 * checks the stored token, while activation, trial and refresh use a short-lived ActivationClient
 * and store the token it has already verified. WriteRuntimeBootstrap then writes the snapshot for
 * a status that allows use and deletes it otherwise.
 */
using System.Text.Json;

namespace EvbeFen.BilingualManager;

/// <summary>
/// 协调授权 token 的本地存储与在线刷新，避免 UI 直接接触签名、设备绑定和租约细节。
/// </summary>
internal sealed class ActivationService
{
    private readonly ProductConfiguration _product;
    private readonly DeviceIdentity _identity;
    private readonly LicenseStore _store;
    private readonly Func<ActivationClient> _clientFactory;

    internal ActivationService(
        ProductConfiguration product,
        DeviceIdentity identity,
        LicenseStore? store = null,
        Func<ActivationClient>? clientFactory = null)
    {
        _product = product;
        _identity = identity;
        _store = store ?? new LicenseStore();
        // The default factory builds a new client, with its own HttpClient, for each operation;
        // the using at each call site disposes it.
        _clientFactory = clientFactory ?? (() => new ActivationClient(product));
    }

    internal DeviceIdentity Identity => _identity;

    internal LicenseValidationResult GetStatus()
    {
        // Unconfigured licensing reports Missing without reading the store.
        if (!_product.Licensing.IsConfigured)
        {
            return new LicenseValidationResult(LicenseState.Missing, "在线激活服务或许可证公钥尚未完成配置。");
        }

        // Verifier settings match ActivationClient's: grace hours clamp to zero and lease hours
        // pass through.
        LicenseTokenVerifier verifier = new(
            _product.ProductId,
            _product.Licensing.LicensePublicKeyPem,
            TimeSpan.FromHours(Math.Max(0, _product.Licensing.OfflineGraceHours)),
            TimeSpan.FromHours(_product.Licensing.LeaseHours));
        return verifier.Verify(_store.Read(), _identity);
    }

    internal async Task<LicenseValidationResult> ActivateAsync(
        string licenseKey,
        CancellationToken cancellationToken = default)
    {
        if (!_product.Licensing.IsConfigured)
        {
            throw new ActivationException("在线激活服务尚未完成配置。");
        }

        using ActivationClient client = _clientFactory();
        ActivationResult result = await client.ActivateAsync(
            licenseKey,
            _identity,
            cancellationToken);
        // The write happens only after the client has verified the token; any failure throws
        // before this point and leaves the stored token unchanged.
        _store.Write(result.LicenseToken);
        WriteRuntimeBootstrap(result.Validation, result.LicenseToken);
        return result.Validation;
    }

    /// <summary>
    /// 向服务端申请试用授权并保存在本机。
    /// </summary>
    internal async Task<LicenseValidationResult> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        if (!_product.Licensing.IsConfigured)
        {
            throw new ActivationException("在线试用服务尚未完成配置。");
        }

        using ActivationClient client = _clientFactory();
        ActivationResult result = await client.StartTrialAsync(_identity, cancellationToken);
        _store.Write(result.LicenseToken);
        WriteRuntimeBootstrap(result.Validation, result.LicenseToken);
        return result.Validation;
    }

    internal async Task<LicenseValidationResult> RefreshIfNeededAsync(
        CancellationToken cancellationToken = default)
    {
        LicenseValidationResult current = GetStatus();
        // With no usable payload, the bootstrap is dropped and the status is returned with no
        // network call.
        if (current.Payload is null ||
            current.State is LicenseState.Missing or LicenseState.Invalid)
        {
            _store.DeleteRuntimeBootstrap();
            return current;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Once a hard expiry has passed, no refresh is attempted.
        if (current.Payload.ExpiresAt is { } expiry && now > expiry)
        {
            _store.DeleteRuntimeBootstrap();
            return current;
        }

        // The network is skipped while an active lease has more than 24 hours left: a lease ending
        // in 30 hours keeps the token, while one ending in 10 hours triggers renewal.
        if (current.State == LicenseState.Active &&
            current.Payload.LeaseUntil > now.AddHours(24))
        {
            WriteRuntimeBootstrap(current, _store.Read());
            return current;
        }

        string? token = _store.Read();
        if (string.IsNullOrWhiteSpace(token))
        {
            return current;
        }

        using ActivationClient client = _clientFactory();
        // Refresh failures propagate to the caller, and the stored token and bootstrap stay as
        // they were.
        ActivationResult result = await client.RefreshAsync(token, _identity, cancellationToken);
        _store.Write(result.LicenseToken);
        WriteRuntimeBootstrap(result.Validation, result.LicenseToken);
        return result.Validation;
    }

    internal void RemoveLocalLicense()
    {
        _store.Delete();
    }

    internal LicenseValidationResult SynchronizeRuntimeBootstrap()
    {
        LicenseValidationResult status = GetStatus();
        WriteRuntimeBootstrap(status, _store.Read());
        return status;
    }

    private void WriteRuntimeBootstrap(LicenseValidationResult status, string? token)
    {
        // A status that does not allow use, or a missing payload or token, removes the snapshot
        // rather than leaving an old one.
        if (!status.AllowsUse || status.Payload is null || string.IsNullOrWhiteSpace(token))
        {
            _store.DeleteRuntimeBootstrap();
            return;
        }

        // The snapshot copies the public key, refresh endpoint and lease settings so it holds the
        // verification and renewal settings alongside the token.
        RuntimeLicenseBootstrap bootstrap = new()
        {
            SchemaVersion = 2,
            ProductId = _product.ProductId,
            ProductVersion = _product.Version,
            LicenseToken = token,
            DeviceCode = _identity.DeviceCode,
            DeviceHash = _identity.DeviceHashHex,
            DeviceFingerprintVersion = _identity.FingerprintVersion,
            RefreshEndpoint = _product.Licensing.RefreshEndpoint,
            LicensePublicKeyPem = _product.Licensing.LicensePublicKeyPem,
            LeaseHours = _product.Licensing.LeaseHours,
            OfflineGraceHours = _product.Licensing.OfflineGraceHours,
            GeneratedAtUtc = DateTimeOffset.UtcNow
        };
        _store.WriteRuntimeBootstrap(JsonSerializer.Serialize(bootstrap));
    }
}
