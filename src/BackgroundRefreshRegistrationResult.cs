/*
 * Reports whether background refresh registration succeeded, with an accompanying message.
 */
namespace EvbeFen.BilingualManager;

internal sealed record BackgroundRefreshRegistrationResult(bool Succeeded, string Message);
