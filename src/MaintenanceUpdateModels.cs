/*
 * Holds small shared types: the JSON-stored time of the last update check, an update error type,
 * button tone and license state enums, and a source of named device components.
 */
using System.Text.Json.Serialization;

namespace EvbeFen.BilingualManager;

internal sealed class UpdateCheckState
{
    /// <summary>
    /// The attribute fixes the JSON key, so renaming the property does not change the stored
    /// format.
    /// </summary>
    [JsonPropertyName("lastCheckedAtUtc")]
    public DateTimeOffset? LastCheckedAtUtc { get; init; }
}

internal sealed class UpdateException : Exception
{
    internal UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}

internal enum ButtonTone
{
    Primary = 0,
    Commerce = 1,
    Secondary = 2,
    Ghost = 3,
    Danger = 4,
}

internal interface IDeviceComponentProvider
{
    IReadOnlyDictionary<string, string> GetComponents();
}

internal enum LicenseState
{
    Missing = 0,
    Active = 1,
    RequiresOnlineCheck = 2,
    Expired = 3,
    Invalid = 4,
}
