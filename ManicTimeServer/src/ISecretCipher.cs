namespace Oblatix.ManicTime.Server;

/// <summary>Encrypts the secrets plug-ins keep in the settings (client secrets, refresh tokens).</summary>
public interface ISecretCipher
{
    string Encrypt(string plainText);

    string Decrypt(string cipherText);
}

/// <summary>The cipher of the server's other stored secrets, keyed by the installation secret.</summary>
public class SecretCipher : ISecretCipher
{
    /// <summary>
    /// Null passes through as null, so an unset secret stays unset. An empty string is still
    /// encrypted.
    /// </summary>
    public string Encrypt(string plainText) => plainText == null ? null : TripleDesCipher.Encrypt(plainText);

    public string Decrypt(string cipherText) => cipherText == null ? null : TripleDesCipher.Decrypt(cipherText);
}
