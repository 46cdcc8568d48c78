/*
 * Encrypts and decrypts strings with Triple DES, using a key and IV supplied beforehand through
 * SetKey and SetIv. Calling Encrypt or Decrypt before both are set throws
 * InvalidOperationException. Plain text is UTF-8 and cipher text is Base64, so Decrypt reverses
 * Encrypt under the same key and IV.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]> keySource;

    private static Func<byte[]> ivSource;

    internal static void SetKey(byte[] a)
    {
        // The lambda captures the caller's array itself, so later changes to that array affect
        // later calls.
        keySource = () => a;
    }

    internal static void SetIv(byte[] a)
    {
        ivSource = () => a;
    }

    internal static string Encrypt(string a)
    {
        string text = null;
        EnsureInitialized();
        using (TripleDES tripleDES = TripleDES.Create())
        {
            using (ICryptoTransform cryptoTransform = tripleDES.CreateEncryptor(keySource(), ivSource()))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(a);
                byte[] array = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
                text = Convert.ToBase64String(array);
            }
        }
        return text;
    }

    internal static string Decrypt(string a)
    {
        string text = null;
        EnsureInitialized();
        using (TripleDES tripleDES = TripleDES.Create())
        {
            using (ICryptoTransform cryptoTransform = tripleDES.CreateDecryptor(keySource(), ivSource()))
            {
                // Malformed Base64 throws a FormatException here, before any decryption happens.
                byte[] inputBuffer = Convert.FromBase64String(a);
                byte[] bytes = cryptoTransform.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
                text = Encoding.UTF8.GetString(bytes);
            }
        }
        return text;
    }

    private static void EnsureInitialized()
    {
        if (keySource == null || ivSource == null)
        {
            throw new InvalidOperationException(blo.qgu(11605));
        }
    }
}
