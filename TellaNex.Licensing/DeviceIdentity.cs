/*
 * Derives a lowercase hex SHA-256 fingerprint from a fixed versioned prefix, the trimmed
 * lowercased product id, the registry MachineGuid, and the OS bitness, joined with '|'. When the
 * registry read throws or yields a blank value, the machine name is used instead. Suffix shortens
 * a fingerprint for display.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace TellaNex.Licensing;

/// <summary>
/// Creates a stable, non-secret fingerprint for the current device.
/// </summary>
public static class DeviceIdentity
{
    public static string CreateFingerprint(string productId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productId);
        var machineGuid = string.Empty;
        try
        {
            machineGuid = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                string.Empty)?.ToString() ?? string.Empty;
        }
        catch
        {
            // Fall back to stable machine metadata below.
        }

        var machineName = string.IsNullOrWhiteSpace(machineGuid)
            ? Environment.MachineName
            : machineGuid;
        var source = string.Join(
            '|',
            "TellaNex.Device.v1",
            productId.Trim().ToLowerInvariant(),
            machineName,
            Environment.Is64BitOperatingSystem ? "x64" : "x86");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
    }

    /// <summary>
    /// A 64-character fingerprint from CreateFingerprint yields its final eight characters; strings
    /// of eight or fewer come back unchanged.
    /// </summary>
    public static string Suffix(string fingerprint) =>
        fingerprint.Length > 8 ? fingerprint[^8..] : fingerprint;
}
