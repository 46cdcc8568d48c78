using System.IO;
using Microsoft.AspNetCore.DataProtection;

namespace Oblatix.ManicTime.Server;

/// <summary>Encrypts the secrets plug-ins keep in the settings (client secrets, refresh tokens).</summary>
public interface IE
{
    string Encrypt(string plainText);

    string Decrypt(string cipherText);
}

/// <summary>ASP.NET Core data protection with its keys in the data folder.</summary>
public class DataProtectionE : IE
{
    private readonly IDataProtector _protector = DataProtectionProvider
        .Create(new DirectoryInfo(Path.Combine(ServerApp.DataFolder, "Keys")))
        .CreateProtector("Oblatix.ManicTime.Server.Secrets");

    public string Encrypt(string plainText) => plainText == null ? null : _protector.Protect(plainText);

    public string Decrypt(string cipherText) => cipherText == null ? null : _protector.Unprotect(cipherText);
}
