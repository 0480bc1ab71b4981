/*
 * Encrypts and decrypts configuration secrets as text made of "enc:v1:" plus the Base64 of nonce,
 * ciphertext and tag. DeriveKey turns a system id into the 32-byte key that Encrypt and Decrypt
 * both expect, so a value decrypts only with a key from the same system id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace MidaRa.Security;

/// <summary>AES-GCM encryption of secrets at rest, keyed by HKDF-SHA256 over the server's system id.</summary>
public static class ConfigEncryption
{
    private const string Prefix = "enc:v1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static bool IsEncrypted([NotNullWhen(true)] string? value) =>
        value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// A 32-byte output selects AES-256. The fixed string is passed as the HKDF salt, and no info
    /// is used.
    /// </summary>
    public static byte[] DeriveKey(string systemId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(systemId), 32,
            Encoding.UTF8.GetBytes("MidaRa.ConfigEncryption"), null);

    public static string Encrypt(string plaintext, byte[] key)
    {
        var plain = Encoding.UTF8.GetBytes(plaintext);
        // Layout is a 12-byte nonce, ciphertext as long as the UTF-8 plaintext, then a 16-byte
        // tag. A 5-byte plaintext gives 33 bytes, which is 44 Base64 characters.
        var blob = new byte[NonceSize + plain.Length + TagSize];
        var nonce = blob.AsSpan(0, NonceSize);
        // A fresh random nonce is made on each call, so encrypting the same text twice gives
        // different output.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(NonceSize + plain.Length));
        return Prefix + Convert.ToBase64String(blob);
    }

    /// <summary>Throws on a wrong key or malformed text.</summary>
    public static string Decrypt(string ciphertext, byte[] key)
    {
        if (!IsEncrypted(ciphertext)) throw new FormatException("Not an encrypted value.");
        var blob = Convert.FromBase64String(ciphertext.Substring(Prefix.Length));
        // 28 bytes is the minimum and holds an empty plaintext. A wrong key or altered data fails
        // the tag check in Decrypt, which then throws.
        if (blob.Length < NonceSize + TagSize) throw new CryptographicException("Encrypted value is too short.");
        var plain = new byte[blob.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(NonceSize + plain.Length), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
