/*
 * Four reasons a feature request is denied, locally or by server.
 */
namespace MelriLix.Core.Exceptions
{
    public enum FeatureDenialReason
    {
        LocalLicense,
        QuotaExceeded,
        ServerDenied,
        ServerUnreachable
    }
}
