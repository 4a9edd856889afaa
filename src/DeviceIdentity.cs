/*
 * Derives a device code from hardware identifiers supplied by a component provider, by default the
 * Windows one. Only the SMBIOS system UUID, baseboard serial and processor-ID components are kept;
 * keys and values are normalised, de-duplicated by key and sorted. The product ID, the fingerprint
 * version and the components are hashed with SHA-256, and the first 20 characters of a custom
 * Base32 encoding are grouped into the printed code.
 */
using System.Security.Cryptography;
using System.Text;

namespace EvbeFen.BilingualManager;

/// <summary>
/// Creates the product-specific Device Code only from stable physical SMBIOS
/// identifiers. Removable storage, Windows MachineGuid, network adapters, and
/// monitors are intentionally excluded so OS reinstalls cannot change the
/// code while normal hardware remains unchanged.
/// </summary>
internal sealed record DeviceIdentity(
    string DeviceCode,
    string DeviceHashHex,
    string FingerprintVersion)
{
    /// <summary>
    /// Part of the hashed text, so changing it changes every device code.
    /// </summary>
    internal const string CurrentFingerprintVersion = "smbios-hardware-v2";

    internal static DeviceIdentity Create(
        string productId,
        IDeviceComponentProvider? provider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productId);

        provider ??= new WindowsDeviceComponentProvider();
        // Keys are upper-cased, so duplicates that differ only in case collapse to the first one
        // seen; sorting makes the result independent of provider order.
        var approvedComponents = provider.GetComponents()
            .Where(pair => IsApprovedHardwareComponent(pair.Key)
                && !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => new KeyValuePair<string, string>(
                pair.Key.Trim().ToUpperInvariant(),
                NormalizeComponentValue(pair.Value)))
            .Where(pair => pair.Value.Length > 0)
            .DistinctBy(pair => pair.Key, StringComparer.Ordinal)
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToArray();

        if (approvedComponents.Length == 0)
        {
            throw new InvalidOperationException(
                "无法读取稳定的 CPU 或主板 SMBIOS 标识。为避免重装系统后失效，"
                + "本产品不会回退到硬盘、网卡或 Windows 标识。请联系技术支持。");
        }

        // The product ID is lower-cased, so "Foo" and "foo" give the same code; hashed text looks
        // like "foo\nfingerprint-version=…\nKEY=VALUE" per component.
        var builder = new StringBuilder(productId.Trim().ToLowerInvariant());
        builder.Append("\nfingerprint-version=")
            .Append(DeviceIdentity.CurrentFingerprintVersion);
        foreach (var component in approvedComponents)
        {
            builder.Append('\n').Append(component.Key).Append('=').Append(component.Value);
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        // 32 hash bytes give 52 Base32 characters; the first 20 carry 100 bits and become NBH-
        // followed by five groups of four.
        var encoded = Base32Encode(hash)[..20];
        var groups = Enumerable.Range(0, 5).Select(index => encoded.Substring(index * 4, 4));
        return new DeviceIdentity(
            "NBH-" + string.Join('-', groups),
            Convert.ToHexString(hash),
            DeviceIdentity.CurrentFingerprintVersion);
    }

    private static bool IsApprovedHardwareComponent(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        var normalized = key.Trim().ToLowerInvariant();
        // Key matching ignores case and surrounding whitespace.
        return normalized is "smbios-system-uuid" or "smbios-baseboard-serial"
            || normalized.StartsWith("smbios-processor-id-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Upper-cases and collapses whitespace runs, so " ab  cd " becomes "AB CD".
    /// </summary>
    private static string NormalizeComponentValue(string value) => string.Join(
        ' ',
        value.Trim().ToUpperInvariant().Split(
            default(char[]),
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// The 32-character alphabet leaves out I, O, 0 and 1. Each byte is shifted into buffer and
    /// five bits at a time are emitted from the top of the pending bits; higher leftover bits are
    /// masked off by &amp; 31. For a first byte 0xFF, (255 &gt;&gt; 3) &amp; 31 = 31 gives '9' with
    /// three bits left over.
    /// </summary>
    private static string Base32Encode(ReadOnlySpan<byte> bytes)
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var builder = new StringBuilder((bytes.Length * 8 + 4) / 5);
        var buffer = 0;
        var bitsInBuffer = 0;

        foreach (var value in bytes)
        {
            buffer = (buffer << 8) | value;
            bitsInBuffer += 8;
            while (bitsInBuffer >= 5)
            {
                bitsInBuffer -= 5;
                builder.Append(alphabet[(buffer >> bitsInBuffer) & 31]);
            }
        }

        // Remaining bits are padded with zeros on the right to form one last character.
        if (bitsInBuffer > 0)
        {
            builder.Append(alphabet[(buffer << (5 - bitsInBuffer)) & 31]);
        }

        return builder.ToString();
    }
}
