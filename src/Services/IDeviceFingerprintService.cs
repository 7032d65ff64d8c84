/*
 * Supplies a device fingerprint string and a device name.
 */
namespace LiveAIHost.Services;

public interface IDeviceFingerprintService
{
    string GetFingerprint();
    string GetDeviceName();
}
