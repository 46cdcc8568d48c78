using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static partial class GlobalAppSettingsExtensions
{
    /// <summary>The client settings (deployment) document: one JSON object under this key.</summary>
    public const string ClientSettingsKey = "client.settings";

    /// <summary>
    /// The document is null when nothing is stored, and DeserializeGlobal then gives empty
    /// settings.
    /// </summary>
    public static ClientSettings GetClientSettings(IGlobalAppSettingsSnapshot snapshot)
        => new(snapshot.Get<JObject>(ClientSettingsKey));

    /// <summary>Sets the Licensing.License field of the client settings document and keeps its other fields.</summary>
    public static void SetClientSettingsLicense(this GlobalAppSettingsUpdater updater, string license)
    {
        var document = updater.Get<JObject>(ClientSettingsKey) ?? new JObject();
        // Ignoring case finds the camelCase "licensing" that the deployment sections write. A
        // value that is not an object is replaced.
        if (document.GetValue("Licensing", StringComparison.OrdinalIgnoreCase) is not JObject licensing)
            document["Licensing"] = licensing = new JObject();

        // Keeps the stored spelling of License, so no second key differing only in case appears.
        var name = licensing.Properties().FirstOrDefault(p => p.Name.Equals("License", StringComparison.OrdinalIgnoreCase))?.Name;
        licensing[name ?? "License"] = license;
        updater.Set(ClientSettingsKey, document);
    }
}

/// <summary>The stored client settings document.</summary>
public class ClientSettings
{
    private readonly JObject _document;

    public ClientSettings(JObject document)
    {
        // May be null.
        _document = document;
    }

    /// <summary>The settings that apply to every client.</summary>
    public GlobalClientSettings DeserializeGlobal() => _document?.ToObject<GlobalClientSettings>() ?? new GlobalClientSettings();
}

public class GlobalClientSettings
{
    public LicensingSettings Licensing { get; set; }
}

public class LicensingSettings
{
    public string License { get; set; }
}
