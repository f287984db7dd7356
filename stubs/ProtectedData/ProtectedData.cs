// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. Test runs on Linux load this assembly in its place.
// It protects for real: AES-GCM under a random per-user key kept in the user's application-data
// folder, with the optional entropy bound in as associated data.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser
}

public static class ProtectedData
{
    const int NonceSize = 12;
    const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[userData.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(UserKey(), TagSize))
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var nonce = encryptedData.AsSpan(0, NonceSize);
        var tag = encryptedData.AsSpan(NonceSize, TagSize);
        var cipher = encryptedData.AsSpan(NonceSize + TagSize);
        var plain = new byte[cipher.Length];
        using (var aes = new AesGcm(UserKey(), TagSize))
            aes.Decrypt(nonce, cipher, tag, plain, optionalEntropy);
        return plain;
    }

    static byte[] UserKey()
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        var path = Path.Combine(dir, ".protected-data.key");
        if (File.Exists(path))
            return File.ReadAllBytes(path);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
