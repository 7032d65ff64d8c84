/*
 * Derives a device fingerprint as the lowercase hex SHA-256 of the Windows MachineGuid read from
 * the registry and caches it per instance; the device name comes separately from the machine name.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LiveAIHost.Services;

/// <summary>
/// Stabil per instalasi Windows. Tidak memakai Environment.MachineName saatnya,
/// agar device yang sah tidak berubah hanya karena user rename PC.
/// </summary>
public sealed class DeviceFingerprintService : IDeviceFingerprintService
{
    private string? _cached;

    public string GetFingerprint()
    {
        if (_cached is not null)
            return _cached;

        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = key?.GetValue("MachineGuid")?.ToString();
        if (string.IsNullOrWhiteSpace(machineGuid))
            throw new InvalidOperationException("Windows MachineGuid is unavailable.");

        // Only a successful read is cached; a missing GUID throws on each call, so a later call
        // tries the registry again.
        _cached = ComputeFingerprint(machineGuid);

        return _cached;
    }

    public string GetDeviceName() => Environment.MachineName;

    public static string ComputeFingerprint(string stableMachineId)
    {
        // Trimming makes " abc " and "abc" hash alike; the result is 64 lowercase hex characters.
        var bytes = Encoding.UTF8.GetBytes(stableMachineId.Trim());
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
