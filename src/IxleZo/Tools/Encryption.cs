/*
 * Turns settings strings into a stored form and back. On Windows the UTF-8 bytes go through DPAPI
 * for the current user, with a random salt as extra entropy, and the salt is stored alongside the
 * result. On other platforms the text is base64-encoded with the separator inserted. DecryptString
 * returns its input unchanged when it finds no separator or cannot restore the text.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace IxleZo.Tools;

internal class Encryption
{
    /// <summary>
    ///     Разделить строку для windows
    /// </summary>
    private static readonly string SEPARATOR = "|&|";

    /// <summary>
    ///     Шифрование
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static string EncryptString(string input)
    {
        var data = Encoding.UTF8.GetBytes(input);
        var salt = new byte[20];
        RandomNumberGenerator.Create().GetBytes(salt);

        // Windows output has the form "<protected base64>|&|<salt base64>", and Unprotect needs
        // the same salt.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Convert.ToBase64String(ProtectedData.Protect(data, salt, DataProtectionScope.CurrentUser)) + SEPARATOR +
                   Convert.ToBase64String(salt);

        var base64 = Convert.ToBase64String(data);
        // The separator marks the string as encoded. For example, "abc" gives "YWJj", which
        // becomes "YW|&|Jj".
        return base64.Insert(base64.Length / 2, SEPARATOR);
    }

    /// <summary>
    ///     Дешифрование
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static string DecryptString(string input)
    {
        try
        {
            if (input.Contains(SEPARATOR))
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Base64 never contains '|' or '&', so the split yields exactly the protected
                    // data and the salt.
                    var arr = input.Split(new[] { SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
                    var salt = Convert.FromBase64String(arr[1]);
                    var data = ProtectedData.Unprotect(Convert.FromBase64String(arr[0]), salt,
                        DataProtectionScope.CurrentUser);

                    return Encoding.UTF8.GetString(data);
                }
                else
                {
                    var data = Convert.FromBase64String(input.Replace(SEPARATOR, ""));
                    return Encoding.UTF8.GetString(data);
                }
            }

            return input;
        }
        catch
        {
            return input;
        }
    }
}
