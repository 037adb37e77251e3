using System.Security.Cryptography;
using System.Text.Json;

namespace TellaNex.Licensing;

/// <summary>
/// Keeps the license state in one file per product, encrypted with AES-GCM under a key derived
/// from this device's fingerprint, so the file holds no plain token and is unreadable on another
/// machine. A missing or unreadable file loads as no state.
/// </summary>
public sealed class WindowsLicenseStateStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly string _path;
    private readonly byte[] _key;

    public WindowsLicenseStateStore(string productId, string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TellaNex",
            productId,
            "license.dat");
        _key = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("TellaNex.LicenseState.v1|" + DeviceIdentity.CreateFingerprint(productId)));
    }

    public LicenseState? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            var data = File.ReadAllBytes(_path);
            var plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(_key, TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            return JsonSerializer.Deserialize<LicenseState>(plain);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes nonce, tag and ciphertext; a fresh nonce is drawn for every save.
    /// </summary>
    public void Save(LicenseState state)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(state);
        var data = new byte[NonceSize + TagSize + plain.Length];
        RandomNumberGenerator.Fill(data.AsSpan(0, NonceSize));
        using (var aes = new AesGcm(_key, TagSize))
        {
            aes.Encrypt(data.AsSpan(0, NonceSize), plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllBytes(_path, data);
    }

    public void Clear() => File.Delete(_path);
}
