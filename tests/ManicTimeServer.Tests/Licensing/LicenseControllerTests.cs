/*
 * Drives the license endpoints over HTTP as an administrator and checks the answers against the
 * stored global settings and the license provider. Each test gets a fresh server from StartAsync
 * and disposes it when the test ends. The GET test seeds the client-settings JSON through a
 * global-scope settings updater, so reading a stored trial is checked without going through POST.
 */
using System.Net;
using System.Net.Http.Json;
using ManicTimeServer.Tests.Users;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

namespace ManicTimeServer.Tests.Licensing;

public class LicenseControllerTests
{
    /// <summary>
    /// The administrator must exist before CreateClient is called with its credentials. The server
    /// is returned with the client so the caller can dispose it.
    /// </summary>
    private static async Task<(TestServerFactory Server, HttpClient Client)> StartAsync()
    {
        var server = new TestServerFactory();
        await server.CreateUserAsync("admin@example.com", "secret", administrator: true);
        return (server, server.CreateClient("admin@example.com", "secret"));
    }

    [Fact]
    public async Task GetAnswersTheStoredChoiceAndNothingForAnUnknownLicence()
    {
        var (server, client) = await StartAsync();
        using var _ = server;
        // With no license stored yet, GET answers 204 No Content rather than a body.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/license")).StatusCode);

        using (var updater = await server.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            // Stores a trial license next to an unrelated server url, so the later POST can be
            // shown to keep sibling keys in the same object.
            updater.Set(GlobalAppSettingsExtensions.ClientSettingsKey, JObject.Parse("{\"server\":{\"url\":\"x\"},\"licensing\":{\"license\":\"trial\"}}"));
            await updater.CommitAsync();
        }
        var trial = JObject.Parse(await client.GetStringAsync("ui-api/license"));
        Assert.Equal("trial", (string)trial["licenseType"]);
        // The stored JSON has no quantity, so the 5 comes from the server's trial terms.
        Assert.Equal(5, (int)trial["quantity"]);

        // After a full license is posted, GET answers 204 again, while the server url written
        // earlier survives in the same settings object.
        await client.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "Company", licenseKey = "ABCD" });
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("ui-api/license")).StatusCode);
        var stored = server.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().Get<JObject>(GlobalAppSettingsExtensions.ClientSettingsKey);
        Assert.Equal("x", (string)stored["server"]["url"]);
    }

    [Fact]
    public async Task CheckAnswersInvalidForALicenceTheLicenceServiceDoesNotKnow()
    {
        var (server, client) = await StartAsync();
        using var _ = server;

        // For a name and key the license service does not know, the check still answers with a
        // success status and a JSON body whose errorMessage is Invalid.
        var check = JObject.Parse(await client.GetStringAsync("ui-api/license/check?licenseName=Company&licenseKey=ABCD"));

        Assert.Equal("Invalid", (string)check["errorMessage"]);
    }

    [Fact]
    public async Task PostTrialStoresTheUnlicensedState()
    {
        var (server, client) = await StartAsync();
        using var _ = server;

        var response = await client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // A posted trial is stored as the unlicensed state: the resolved key formats as NONE and
        // its seat limit is 5, the same quantity GET reports for a trial.
        Assert.Equal("NONE", server.Services.GetRequiredService<LicenseProvider>().ResolveLicense().Key.FormatKey());
        Assert.Equal(5, server.Services.GetRequiredService<LicenseProvider>().ResolveLicense().Terms.SeatLimit);
    }
}
