/*
 * Integration tests of the client setup endpoints, run against an in-process server built by
 * TestServerFactory. Each test creates the users it needs, and an administrator client is made
 * lazily and reused within the test. The tests cover the JSON tracker settings file and its stored
 * copy, and the user check that reports locked, unknown and valid users and refuses
 * non-administrators. They also cover the obsolete XML settings file, including how its stored
 * password is masked, encrypted, kept or cleared.
 */
using System.Net;
using ManicTimeServer.Tests.Users;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests.ClientSetup;

public class ClientSetupTests : IDisposable
{
    private readonly TestServerFactory _server = new();
    private HttpClient _admin;

    public void Dispose() => _server.Dispose();

    private async Task<HttpClient> AdminAsync()
    {
        // The admin user is created only on first use. xUnit builds a new class instance for each
        // test, so this runs at most once per test.
        if (_admin == null)
        {
            await _server.CreateUserAsync("admin", "admin-pw", administrator: true);
            _admin = _server.CreateClient("admin", "admin-pw");
        }
        return _admin;
    }

    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields)
        => new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    [Fact]
    public async Task SetupHandsOutAndKeepsTrackerSettingsWithUserToken()
    {
        var user = await _server.CreateUserAsync("tracker", "tracker-pw");
        var admin = await AdminAsync();

        // The URL is sent with surrounding spaces and the username capitalised; the file must
        // carry the URL trimmed and the username as it was entered.
        var response = await admin.PostAsync("ui-api/setup", Form(("ServerUrl", " http://mts.example:8080 "), ("ClientUsername", "Tracker")));
        Assert.Equal("ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition?.FileName);
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("forbid", (string)file["_override"]);
        Assert.Equal("http://mts.example:8080", (string)file["server"]["url"]);
        Assert.Equal("Tracker", (string)file["server"]["username"]);
        // The token belongs to the user created as "tracker", so the capitalised "Tracker" must
        // still find that user.
        Assert.Equal(user.Token, (string)file["server"]["accessToken"]);
        Assert.Null(file["paths"]);

        var stored = JObject.Parse(await admin.GetStringAsync("ui-api/setup"));
        // The GET returns what the POST stored, so its url, username and accessToken must equal
        // those in the downloaded file.
        Assert.Equal(new[] { "url", "username", "accessToken" }.Select(k => (string)file["server"][k]), new[] { "url", "username", "accessToken" }.Select(k => (string)stored["server"][k]));
    }

    [Fact]
    public async Task CheckUserTellsLockedAndUnknownUsers()
    {
        var locked = await _server.CreateUserAsync("locked", "locked-pw");
        // Locks the user by saving the copy that Lock returns; the check below then finds this
        // user through the capitalised name "Locked".
        await _server.Services.GetRequiredService<IUserDatabase>().SaveAsync(locked.Lock("secret"), CancellationToken.None);
        var admin = await AdminAsync();

        Assert.Equal($"{(int)ClientValidStatus.Locked}", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=Locked"));
        Assert.Equal($"{(int)ClientValidStatus.Invalid}", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=nobody"));
        Assert.Equal($"{(int)ClientValidStatus.Success}", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=admin"));
        Assert.Equal("false", await admin.GetStringAsync("ui-api/setup-obsolete/checkUser?clientUsername=domain%5Cuser&clientPassword=x&updateClientPassword=true"));
        _ = await _server.CreateUserAsync("tracker", "tracker-pw");
        // A user without the administrator flag gets 403 from the check.
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.CreateClient("tracker", "tracker-pw").GetAsync("ui-api/setup/checkUser?clientUsername=admin")).StatusCode);
    }

    /// <summary>
    /// A full form for the obsolete setup. The applications list mixes CRLF and LF line breaks,
    /// blank lines and padding spaces, and trackingScheduleWeekdays is sent twice to give two days.
    /// </summary>
    private static FormUrlEncodedContent ObsoleteForm(string password, bool updatePassword) => Form(
        ("licenseType", "trial"), ("serverUrl", "http://mts.example:8080"), ("publishTagTimeline", "true"),
        ("loadTagsFromServerOption", "team"), ("publishInterval", "5"), ("password", password), ("updatePassword", $"{updatePassword}"),
        ("applicationTracking", "only"), ("applicationsList", "word.exe\r\n excel.exe \n\n"), ("webSiteTracking", "all"),
        ("trackingScheduleEnabled", "true"), ("trackingScheduleWeekdays", "1"), ("trackingScheduleWeekdays", "5"),
        ("trackingScheduleFrom", "08:00"), ("trackingScheduleTo", "16:30"), ("checkForNewVersion", "true"), ("awayWhenInactiveFor", "10"));

    [Fact]
    public async Task ObsoleteSetupHandsOutXmlAndShowsStoredSettingsMasked()
    {
        var admin = await AdminAsync();

        var response = await admin.PostAsync("ui-api/setup-obsolete", ObsoleteForm("manage-pw", true));
        Assert.Equal("ManicTimeSettings.xml", response.Content.Headers.ContentDisposition?.FileName);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The file starts with the UTF-8 byte order mark, which is skipped before the XML is
        // parsed.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        var xml = System.Xml.Linq.XDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3)).Root;
        Assert.Equal("ManicTimeSettings", xml.Name.LocalName);
        Assert.Equal("trial", (string)xml.Element("Licensing").Element("License"));
        // The list comes back trimmed, with the empty lines dropped.
        Assert.Equal(new[] { "word.exe", "excel.exe" }, xml.Element("Tracking").Element("TrackingLists").Element("ProcessWhitelist").Elements().Select(e => e.Value));
        Assert.Equal(new[] { "1", "5" }, xml.Element("Tracking").Element("Schedule").Descendants("DayOfWeek").Select(e => e.Value));
        Assert.Equal("16:30", xml.Element("Tracking").Element("Schedule").Descendants("To").First().Value);
        // The form's lower-case "team" appears in the file as "Team".
        Assert.Equal("Team", (string)xml.Element("Server").Element("ApproveTagsType"));
        Assert.Equal("manage-pw", (string)xml.Element("Database").Element("Password"));

        var shown = JObject.Parse(await admin.GetStringAsync("ui-api/setup-obsolete"));
        // The stored settings show the mask instead of the password, while the other fields come
        // back as they were sent.
        Assert.Equal(DeploymentFileHelper.PasswordMask, (string)shown["database"]["password"]);
        Assert.Equal("excel.exe", (string)shown["tracking"]["trackingLists"]["processWhitelist"][1]);
        Assert.Equal(2, shown["tracking"]["schedule"]["days"].Count());
        Assert.True((bool)shown["upgrade"]["check"]);
    }

    [Fact]
    public async Task StoredPasswordIsEncryptedAndKeptUnlessToldToUpdate()
    {
        var admin = await AdminAsync();
        await admin.PostAsync("ui-api/setup-obsolete", ObsoleteForm("manage-pw", true));
        // The password must not appear as plain text in the stored settings file.
        Assert.DoesNotContain("manage-pw", File.ReadAllText(Path.Combine(_server.DataFolder, "Settings.json")));

        // With updatePassword false, an empty password keeps the stored one, and the XML file
        // still contains it.
        var kept = await admin.PostAsync("ui-api/setup-obsolete", ObsoleteForm("", false));
        Assert.Contains("<Password>manage-pw</Password>", await kept.Content.ReadAsStringAsync());

        // With updatePassword true, an empty password clears the stored one, and the file then has
        // no Database element at all.
        var cleared = await admin.PostAsync("ui-api/setup-obsolete", ObsoleteForm("", true));
        Assert.DoesNotContain("<Database>", await cleared.Content.ReadAsStringAsync());
        Assert.Null((string)JObject.Parse(await admin.GetStringAsync("ui-api/setup-obsolete")).SelectToken("database.password"));
    }
}
