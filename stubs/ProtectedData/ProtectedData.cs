// Stand-in for Windows DPAPI on Linux test runs: AES-GCM with a random key kept in a per-user key file.
namespace System.Security.Cryptography;

/// <summary>Whose key protects the data; the stand-in keeps one key per user for both.</summary>
public enum DataProtectionScope { CurrentUser, LocalMachine }

/// <summary>
/// Protect gives nonce, tag and cipher text; Unprotect throws CryptographicException for data that
/// this user's key did not protect (or with other entropy).
/// </summary>
public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static string KeyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "ProtectedData", "user.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var result = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
        return result;
    }

    /// <summary>The user's 32-byte key, made on first use.</summary>
    private static byte[] Key()
    {
        if (File.Exists(KeyFile)) return File.ReadAllBytes(KeyFile);
        Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(KeyFile, key);
        return key;
    }
}
