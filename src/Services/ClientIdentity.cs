/*
 * Sets up the per-user Auth folder under LocalApplicationData, a StorageCipher keyed by auth.key
 * in that folder, and a persistent device id. The constructor must build the cipher before loading
 * the id, because the id file is stored encrypted with that cipher. WriteAtomic is also used by
 * the session store.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ClipFinder.Services;

internal sealed class ClientIdentity
{
    private readonly string _rootPath;
    private readonly StorageCipher _cipher;

    public ClientIdentity()
    {
        _rootPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenviTro",
            "ClipFinder",
            "Auth");
        Directory.CreateDirectory(_rootPath);
        _cipher = new StorageCipher(Path.Combine(_rootPath, "auth.key"));
        DeviceUid = LoadOrCreateDeviceUid();
    }

    public string DeviceUid { get; }
    public StorageCipher Cipher => _cipher;
    public string RootPath => _rootPath;

    private string LoadOrCreateDeviceUid()
    {
        var devicePath = Path.Combine(_rootPath, "device.id");
        if (File.Exists(devicePath)
            && Guid.TryParse(ReadSavedUid(devicePath), out var saved))
        {
            // Formatting with "D" gives the hyphenated 36-character form regardless of how the
            // saved GUID was laid out.
            return saved.ToString("D");
        }

        // Reached when the file is missing or its text is not a GUID, including the empty string
        // from a failed decrypt. The new id overwrites the old file.
        var uid = Guid.NewGuid().ToString("D");
        WriteAtomic(devicePath, _cipher.Encrypt(Encoding.UTF8.GetBytes(uid)));
        return uid;
    }

    /// <summary>
    /// A file that fails to decrypt (damaged, or written with another key) reads as empty.
    /// </summary>
    private string ReadSavedUid(string devicePath)
    {
        try
        {
            return Encoding.UTF8.GetString(_cipher.Decrypt(File.ReadAllBytes(devicePath)));
        }
        catch (CryptographicException)
        {
            return string.Empty;
        }
    }

    internal static void WriteAtomic(string path, byte[] payload)
    {
        // A crash mid-write leaves partial bytes in the .tmp sibling rather than in path, and a
        // leftover .tmp is simply overwritten next time.
        var temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, payload);
        File.Move(temporaryPath, path, true);
    }
}
