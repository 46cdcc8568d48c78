/*
 * Reads and writes the deployment part of the settings, one JSON object under ClientSettingsKey.
 * The getters deserialize it with the camelCase serializer into either of two shapes and mark its
 * passwords as encrypted, as the setters store them. The setters serialize the given shape,
 * encrypt its passwords first when they aren't yet, and merge its sections into the stored
 * document.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static partial class GlobalAppSettingsExtensions
{
    /// <summary>How the deployment file is kept under ClientSettingsKey: camelCase, read and written in either shape, passwords encrypted.</summary>
    public static readonly JsonSerializer ClientSettingsSerializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore
    });

    public static JsonDeploymentFile GetDeploymentFile(this IGlobalAppSettingsSnapshot snapshot)
    {
        // With no stored document the result is null, not an empty file.
        var file = snapshot.Get<JObject>(ClientSettingsKey)?.ToObject<JsonDeploymentFile>(ClientSettingsSerializer);
        if (file != null)
            file.PasswordsEncrypted = true;
        return file;
    }

    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot)
    {
        var content = snapshot.Get<JObject>(ClientSettingsKey)?.ToObject<DeploymentFileDto>(ClientSettingsSerializer);
        if (content != null)
            content.PasswordsEncrypted = true;
        return content;
    }

    public static void SetDeploymentFile(this GlobalAppSettingsUpdater updater, JsonDeploymentFile file)
        => SetDeploymentSections(updater, file, file.PasswordsEncrypted);

    public static void SetDeploymentContent(this GlobalAppSettingsUpdater updater, DeploymentFileDto content)
        => SetDeploymentSections(updater, content, content.PasswordsEncrypted);

    /// <summary>The sections of the file's shape replace the stored ones (one it leaves out or empty is removed); sections its shape has no place for stay.</summary>
    private static void SetDeploymentSections(GlobalAppSettingsUpdater updater, object file, bool passwordsEncrypted)
    {
        var document = updater.Get<JObject>(ClientSettingsKey) ?? new JObject();
        var sections = JObject.FromObject(file, ClientSettingsSerializer);
        if (!passwordsEncrypted)
            DeploymentFileHelper.EncryptPasswords(sections);

        // The contract gives the camelCased JSON names of the shape's non-ignored properties; only
        // sections with those names are replaced.
        var contract = (JsonObjectContract)ClientSettingsSerializer.ContractResolver.ResolveContract(file.GetType());
        foreach (var name in contract.Properties.Where(p => !p.Ignored).Select(p => p.PropertyName))
        {
            // Matching ignores case, so a stored "Licensing" section is removed before "licensing"
            // is written and the document never holds both.
            document.Properties().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(p => p.Remove());
            // A property dropped by NullValueHandling.Ignore, or one that serialized to an empty
            // object, leaves its section removed.
            if (sections[name] is { } section && section is not JObject { Count: 0 })
                document[name] = section;
        }
        updater.Set(ClientSettingsKey, document);
    }
}
