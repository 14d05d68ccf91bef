using System;
using System.IO;
using System.Security.Cryptography;

namespace ClipFinder.Services;

/// <summary>
/// AES-GCM with a random 256-bit key kept beside the data it protects. The tag makes Decrypt throw
/// on a damaged file or one written with another key.
/// </summary>
internal sealed class StorageCipher
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key;

    public StorageCipher(string keyPath)
    {
        var keyFile = new FileInfo(keyPath);
        if (keyFile.Exists && keyFile.Length == KeySize)
        {
            _key = File.ReadAllBytes(keyPath);
            return;
        }

        // Created once; a missing or truncated key file is replaced, since nothing can be read
        // with it anyway.
        _key = RandomNumberGenerator.GetBytes(KeySize);
        ClientIdentity.WriteAtomic(keyPath, _key);
    }

    /// <summary>
    /// Layout: nonce, tag, ciphertext.
    /// </summary>
    public byte[] Encrypt(byte[] plain)
    {
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    public byte[] Decrypt(byte[] encrypted)
    {
        if (encrypted.Length < NonceSize + TagSize)
            throw new CryptographicException("암호화된 데이터가 손상되었습니다.");

        var plain = new byte[encrypted.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key, TagSize);
        aes.Decrypt(
            encrypted.AsSpan(0, NonceSize),
            encrypted.AsSpan(NonceSize + TagSize),
            encrypted.AsSpan(NonceSize, TagSize),
            plain);
        return plain;
    }
}
