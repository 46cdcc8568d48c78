using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The passwords of the tracker deployment file: kept encrypted in the settings, masked for display, decrypted for reuse.
/// </summary>
public static partial class DeploymentFileHelper
{
    /// <summary>
    /// Shown in place of any non-empty password when preparing for display.
    /// </summary>
    public const string PasswordMask = "********";

    /// <summary>
    /// JSON paths whose string values EncryptPasswords encrypts in place.
    /// </summary>
    private static readonly string[] PasswordPaths = { "server.password", "database.password" };

    /// <summary>Makes sure the file, when there is one, holds no encrypted password: masked for display, decrypted otherwise.</summary>
    public static void PreparePasswordsIfAny(DeploymentFileDto file, bool forDisplay = false)
    {
        if (file == null)
            return;

        if (file.Server != null)
            file.Server.Password = PreparePassword(file.Server.Password, file.PasswordsEncrypted, forDisplay);
        // Cleared even for display, where the value is now the mask, so a later call never tries
        // to decrypt plain text or the mask.
        file.PasswordsEncrypted = false;
    }

    public static void PreparePasswordsIfAny(JsonDeploymentFile file, bool forDisplay)
    {
        if (file != null)
            PreparePasswords(file, forDisplay);
    }

    /// <summary>
    /// file must not be null; the overload above checks for that.
    /// </summary>
    public static void PreparePasswords(JsonDeploymentFile file, bool forDisplay)
    {
        if (file.Server != null)
            file.Server.Password = PreparePassword(file.Server.Password, file.PasswordsEncrypted, forDisplay);
        if (file.Database != null)
            file.Database.Password = PreparePassword(file.Database.Password, file.PasswordsEncrypted, forDisplay);
        file.PasswordsEncrypted = false;
    }

    /// <summary>Drops the credentials that authorise nothing: a management password section without a password, a client password without a username.</summary>
    public static void RemoveUnauthorizedSettings(JsonDeploymentFile file)
    {
        // A missing section, or one with a null or empty password, ends up null.
        if (string.IsNullOrEmpty(file.Database?.Password))
            file.Database = null;
        if (file.Server != null && string.IsNullOrEmpty(file.Server.Username))
            file.Server.Password = null;
    }

    internal static void EncryptPasswords(JObject document)
    {
        foreach (var path in PasswordPaths)
        {
            // Only string values are encrypted. A missing path, or a value of another type, is
            // left as it is.
            if (document.SelectToken(path) is JValue { Type: JTokenType.String } password)
                password.Value = TripleDesCipher.Encrypt((string)password.Value);
        }
    }

    private static string PreparePassword(string password, bool encrypted, bool forDisplay)
    {
        // Null or empty stays as it is, so an unset password is never shown as set.
        if (string.IsNullOrEmpty(password))
            return password;
        if (forDisplay)
            return PasswordMask;
        return encrypted ? TripleDesCipher.Decrypt(password) : password;
    }
}
