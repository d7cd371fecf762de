/*
 * The shell's secure store: each value is sealed with AES-GCM and kept as one file per key in a
 * "secure" folder of the app data folder. The 256-bit key lives in a file of its own that only the
 * user may read (mode 0600 on Linux and macOS); no value is written in plain text. Probe seals and
 * reads back a value, so it says whether the store really works here.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxleZo.Abstractions;

namespace IxleZo.Services;

public sealed class FileSecureStore : ISecureStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly string _directory;

    public FileSecureStore(string appDataDirectory)
    {
        _directory = Path.Combine(appDataDirectory, "secure");
    }

    public bool TrySet(string key, string value)
    {
        try
        {
            var plain = Encoding.UTF8.GetBytes(value);
            var sealedValue = new byte[NonceSize + TagSize + plain.Length];
            var nonce = sealedValue.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
            aes.Encrypt(nonce, plain, sealedValue.AsSpan(NonceSize + TagSize), sealedValue.AsSpan(NonceSize, TagSize),
                Encoding.UTF8.GetBytes(key));
            File.WriteAllBytes(PathFor(key), sealedValue);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    public bool TryGet(string key, out string? value)
    {
        value = null;
        try
        {
            var path = PathFor(key);
            if (!File.Exists(path)) return false;
            var sealedValue = File.ReadAllBytes(path);
            if (sealedValue.Length < NonceSize + TagSize) return false;
            var plain = new byte[sealedValue.Length - NonceSize - TagSize];
            using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
            aes.Decrypt(sealedValue.AsSpan(0, NonceSize), sealedValue.AsSpan(NonceSize + TagSize),
                sealedValue.AsSpan(NonceSize, TagSize), plain, Encoding.UTF8.GetBytes(key));
            value = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    public bool Delete(string key)
    {
        try
        {
            var path = PathFor(key);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public SecureStoreCapability Probe()
    {
        const string probeKey = "probe";
        var sample = Guid.NewGuid().ToString("N");
        var works = AesGcm.IsSupported && TrySet(probeKey, sample) && TryGet(probeKey, out var back) && back == sample;
        Delete(probeKey);
        return works
            ? new SecureStoreCapability(true, "AES-GCM encrypted files", "Values are encrypted with a key only this user can read.")
            : new SecureStoreCapability(false, "AES-GCM encrypted files", "The encrypted store cannot be written in " + _directory + ".");
    }

    private string PathFor(string key)
    {
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(_directory, name + ".bin");
    }

    private byte[] LoadOrCreateKey()
    {
        Directory.CreateDirectory(_directory);
        var keyPath = Path.Combine(_directory, "store.key");
        if (File.Exists(keyPath))
            return File.ReadAllBytes(keyPath);

        var key = RandomNumberGenerator.GetBytes(32);
        using (var stream = new FileStream(keyPath, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew,
                   Access = FileAccess.Write,
                   UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
        {
            stream.Write(key);
        }

        return key;
    }
}
