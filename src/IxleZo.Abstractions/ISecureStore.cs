namespace IxleZo.Abstractions;

/// <summary>
/// Encrypted key/value storage so tokens survive a restart without ever being
/// plaintext on disk. Callers get a boolean rather than exceptions so they can
/// survive a failure without crashing.
/// </summary>
public interface ISecureStore
{
    /// <summary>Encrypts and persists the value under the key. False on platform failure.</summary>
    bool TrySet(string key, string value);

    /// <summary>Returns false when missing or undecryptable — never throws.</summary>
    bool TryGet(string key, out string? value);

    bool Delete(string key);

    /// <summary>
    /// Checks whether secure storage actually works on this machine.
    /// </summary>
    SecureStoreCapability Probe();
}
