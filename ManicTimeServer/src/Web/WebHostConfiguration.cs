using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

public class WebHostConfiguration
{
    public WebHostConfiguration(IGlobalAppSettingsSnapshot snapshot)
    {
        // Falls back to localhost port 8080 when web.url is missing or null.
        Url = snapshot.Get<string>("web.url") ?? "http://localhost:8080";
    }

    public string Url { get; }
}
