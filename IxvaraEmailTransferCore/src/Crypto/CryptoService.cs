/*
 * Encrypts and decrypts strings with AES-GCM and packs the result as three Base64 fields, nonce,
 * tag and ciphertext, joined by dots. Each encryption draws a fresh random 12-byte nonce and
 * yields a 16-byte tag. Decryption throws when fewer than three parts appear, and AesGcm throws
 * when the tag does not verify against the key.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ixvara.EmailTransfer.Core.Crypto;

public static class CryptoService
{
    public static string EncryptToPackedBase64(byte[] key, string plaintext)
    {
        // A fresh nonce per call matters, because GCM must never reuse a nonce with the same key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
        var ciphertext = new byte[plaintextBytes.Length];
        var tag = new byte[16];

        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, tag);

        return string.Join(
            '.',
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(tag),
            Convert.ToBase64String(ciphertext));
    }

    public static string DecryptFromPackedBase64(byte[] key, string packed)
    {
        // Base64 never contains '.', so a split into at most three parts separates the fields
        // without ambiguity.
        var parts = packed.Split('.', 3);
        if (parts.Length != 3)
        {
            throw new FormatException("Invalid encrypted payload format.");
        }

        var nonce = Convert.FromBase64String(parts[0]);
        var tag = Convert.FromBase64String(parts[1]);
        var ciphertext = Convert.FromBase64String(parts[2]);

        var plaintextBytes = new byte[ciphertext.Length];
        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintextBytes);

        return Encoding.UTF8.GetString(plaintextBytes);
    }
}
