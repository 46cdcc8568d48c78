/*
 * Tests screenshot file naming and the screenshot endpoints on a test server, signed in as the
 * owning user. SetUpAsync creates the user ann, a device env1 with timeline t1, and one 800×600
 * PNG per given time in the device's storage folder. GetListAsync requests the day list around
 * Noon. A second user, bob, is created to show that someone other than the owner gets 403
 * Forbidden. Several tests resolve services from the static ServerApp.Container rather than from
 * the test server's provider.
 */
using System.Net;
using System.Net.Http.Json;
using Autofac;
using ManicTimeServer.Tests.Users;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Timelines;
using SkiaSharp;
using Xunit;

namespace ManicTimeServer.Tests.Screenshots;

public class ScreenshotsTests : IDisposable
{
    private const string Api = "/ui-api/analytics/timelines/";
    /// <summary>
    /// 12:00 at +02:00; GetListAsync pairs it with offset -120 and a window from 11:00 to 13:00.
    /// </summary>
    private static readonly DateTimeOffset Noon = new(2024, 5, 14, 12, 0, 0, TimeSpan.FromHours(2));
    private readonly TestServerFactory _server = new();
    /// <summary>
    /// Set by SetUpAsync; null until it runs.
    /// </summary>
    private HttpClient _client;
    private int _userId;

    public void Dispose() => _server.Dispose();

    [Fact]
    public void FileNamesParseAsTheyAreFormed()
    {
        var time = new DateTimeOffset(2024, 5, 14, 8, 30, 5, TimeSpan.FromHours(-5.5));
        var file = new ScreenshotStorageService().CreateCaptureFile(1, "s1", time, 1920, 1080, 1234, true, "png");
        // The name joins date, time, signed UTC offset, width, height, size and the app-changed
        // flag as 1 or 0.
        Assert.Equal("2024-05-14_08-30-05_-05-30_1920_1080_1234_1.png", file.FileName);

        // The thumbnail name must parse back to the same time, offset and fields, with hasMaxSize
        // reported true.
        Assert.True(CaptureFileHelper.TryParseFileName(file.ThumbnailFileName, out var parsed, out var width, out var height,
            out var size, out var appChanged, out var extension, out var hasMaxSize));
        Assert.Equal((time, time.Offset, 1920, 1080, 1234L, true, "png", true),
            (parsed, parsed.Offset, width.Value, height.Value, size.Value, appChanged.Value, extension, hasMaxSize));

        // Empty fields are allowed and parse as null, with hasMaxSize false.
        Assert.True(CaptureFileHelper.TryParseFileName("2024-05-14_08-30-05_+00-00____.jpg", out _, out width, out _, out _, out appChanged, out _, out hasMaxSize));
        Assert.Equal((null, null, false), (width, appChanged, hasMaxSize));
        // One field too few, or month 13, fails to parse.
        Assert.False(CaptureFileHelper.TryParseFileName("2024-05-14_08-30-05_+00-00_1_2_3.png", out _, out _, out _, out _, out _, out _, out _));
        Assert.False(CaptureFileHelper.TryParseFileName("2024-13-14_08-30-05_+00-00_1_2_3_0.png", out _, out _, out _, out _, out _, out _, out _));
    }

    [Fact]
    public async Task DayListLinksDownloadTheSameBytes()
    {
        var file = await SetUpAsync(Noon);
        var list = await GetListAsync();
        var shot = Assert.Single(list["screenshots"]);
        // The stored shot reports its width and app-changed flag and has no thumbnail yet.
        Assert.Equal((800, true, (string)null), ((int)shot["size"]["width"], (bool)shot["applicationChanged"], (string)shot["thumbnailUrl"]));
        var url = (string)shot["screenshotFileUrl"];
        Assert.Equal(File.ReadAllBytes(file.FilePath), await _client.GetByteArrayAsync(url));

        // The download endpoint returns the same file bytes as the list link, with an image/png
        // content type.
        var download = await _client.GetAsync($"{Api}download?environmentId=env1&fileName=a.png&url={Uri.EscapeDataString(url)}");
        Assert.Equal("image/png", download.Content.Headers.ContentType.MediaType);
        Assert.Equal(File.ReadAllBytes(file.FilePath), await download.Content.ReadAsByteArrayAsync());

        // Passing back the previous answer's updatedAfterTimestamp returns only later changes, so
        // the list is empty.
        Assert.Empty((await GetListAsync($"&updatedAfterTimestamp={list["updatedAfterTimestamp"]}"))["screenshots"]);
        File.Delete(file.FilePath);
        // The list link serves the file itself, so once the file is deleted the link answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync(url)).StatusCode);
        _ = await _server.CreateUserAsync("bob", "secret");
        // Another user asking for ann's link gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.CreateClient("bob", "secret").GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task GenerateThumbnailsMakesSmallerImages()
    {
        await SetUpAsync(Noon);
        var url = (string)(await GetListAsync())["screenshots"][0]["screenshotFileUrl"];
        var result = JObject.Parse(await _client.GetStringAsync($"{Api}generateThumbnails?environmentId=env1&urls={Uri.EscapeDataString(url)}"));
        using var thumbnail = SKBitmap.Decode(await _client.GetByteArrayAsync((string)result["screenshots"][0]["thumbnailUrl"]));
        Assert.Equal((320, 240), (thumbnail.Width, thumbnail.Height));
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync($"{Api}generateThumbnails?environmentId=env1&urls=x.png")).StatusCode);
    }

    [Fact]
    public async Task DeletesOneScreenshotOrThoseInRange()
    {
        // Three shots a minute apart; first is the 12:00 one.
        var first = await SetUpAsync(Noon, Noon.AddMinutes(1), Noon.AddMinutes(2));
        var list = await GetListAsync();
        _ = await _server.CreateUserAsync("bob", "secret");
        var response = await _server.CreateClient("bob", "secret").PostAsJsonAsync(Api + "deleteScreenshot", new { environmentId = "env1", image = (string)list["screenshots"][0]["screenshotFileUrl"] });
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.True(File.Exists(first.FilePath));
        // A query string on the image link is ignored when the file to delete is picked.
        response = await _client.PostAsJsonAsync(Api + "deleteScreenshot", new { environmentId = "env1", image = (string)list["screenshots"][0]["screenshotFileUrl"] + "?v=1" });
        response.EnsureSuccessStatusCode();
        Assert.False(File.Exists(first.FilePath));

        // The range from 12:00:30 to 12:01:30 covers only the 12:01 shot, so only the 12:02 shot
        // is left.
        var start = Noon.AddSeconds(30).ToUnixTimeMilliseconds();
        response = await _client.PostAsJsonAsync(Api + "deleteScreenshotsInRange", new { timelineKeys = new[] { "t1" }, selections = new[] { new { start, end = start + 60_000 } } });
        response.EnsureSuccessStatusCode();
        Assert.Equal(Noon.AddMinutes(2).DateTime, (DateTime)Assert.Single((await GetListAsync())["screenshots"])["time"]);
    }

    [Fact]
    public async Task DisabledScreenshotsAnswerBadRequest()
    {
        await SetUpAsync(Noon);
        var url = (string)(await GetListAsync())["screenshots"][0]["screenshotFileUrl"];
        // Once screenshots are disabled globally, every screenshot endpoint must answer 400.
        var settings = await ServerApp.Container.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        settings.Set("screenshots.enabled", false);
        await settings.CommitAsync();

        foreach (var call in new[] { _client.GetAsync(url), _client.GetAsync($"{Api}getScreenshotsForDay?environmentId=env1&from=0&to=0&offset=0"),
                     _client.PostAsJsonAsync(Api + "deleteScreenshot", new { environmentId = "env1", image = url }),
                     _client.PostAsJsonAsync(Api + "deleteScreenshotsInRange", new { timelineKeys = new[] { "t1" }, selections = Array.Empty<object>() }) })
            Assert.Equal(HttpStatusCode.BadRequest, (await call).StatusCode);
    }

    [Fact]
    public async Task DeletingAUsersScreenshotsRemovesTheirStorages()
    {
        await SetUpAsync(Noon);
        var database = ServerApp.Container.Resolve<ScreenshotsDatabase>();
        // A second storage for another user on the same device, whose folder must survive the
        // deletion.
        var other = await database.GetOrCreateAsync("other", "env1", default);
        var folder = ServerApp.Container.Resolve<ScreenshotStorageService>().GetStorageFolder;
        // GetStorageFolder maps a storage id to its folder; ann's folder exists because SetUpAsync
        // wrote files into it.
        var mine = folder((await database.GetAsync(_userId.ToString(), "env1", default)).StorageId);
        Directory.CreateDirectory(folder(other.StorageId));

        await ServerApp.Container.Resolve<ScreenshotsDiagnosticsService>().DeleteScreenshotsForUserAsync(_userId.ToString(), default);

        // Both ann's storage record and her folder are removed, while the other user's folder
        // stays.
        Assert.Null(await database.GetAsync(_userId.ToString(), "env1", default));
        Assert.False(Directory.Exists(mine));
        Assert.True(Directory.Exists(folder(other.StorageId)));
    }

    /// <summary>A user with a device env1, its timeline t1 and an 800×600 PNG taken at each time in the device's screenshot storage.</summary>
    private async Task<CaptureFile> SetUpAsync(params DateTimeOffset[] times)
    {
        _userId = (await _server.CreateUserAsync("ann", "secret")).UserId;
        // The client signs in as the device's owner, so list and file requests pass the owner
        // check.
        _client = _server.CreateClient("ann", "secret");
        await ServerApp.Container.Resolve<JsonStore<TimelineEnvironment>>().UpdateAsync(d => d.Items.Add(
            new TimelineEnvironment { OwnerId = _userId, Environment = new DeviceEnvironment { EnvironmentId = "env1", DeviceName = "pc" } }));
        await ServerApp.Container.Resolve<JsonStore<Timeline>>().UpdateAsync(d => d.Items.Add(
            new Timeline { TimelineKey = "t1", OwnerId = _userId, EnvironmentId = "env1" }));
        var document = await ServerApp.Container.Resolve<ScreenshotsDatabase>().GetOrCreateAsync(_userId.ToString(), "env1", default);
        // The size is null and app-changed true. Only the first file's folder is created below,
        // and the times these tests pass lie minutes apart on one day.
        var files = times.Select(t => ServerApp.Container.Resolve<ScreenshotStorageService>().CreateCaptureFile(_userId, document.StorageId, t, 800, 600, null, true, "png")).ToArray();
        using var bitmap = new SKBitmap(800, 600);
        bitmap.Erase(SKColors.Teal);
        // The same encoded PNG bytes are written for every time.
        using var png = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        Directory.CreateDirectory(Path.GetDirectoryName(files[0].FilePath));
        foreach (var file in files)
            File.WriteAllBytes(file.FilePath, png.ToArray());
        return files[0];
    }

    /// <summary>
    /// Lists env1's shots from 11:00 to 13:00 around Noon in Unix milliseconds. Any extra query
    /// text is appended as further parameters and must start with &amp;.
    /// </summary>
    private async Task<JObject> GetListAsync(string query = "")
        => JObject.Parse(await _client.GetStringAsync($"{Api}getScreenshotsForDay?environmentId=env1&offset=-120&from={Noon.AddHours(-1).ToUnixTimeMilliseconds()}&to={Noon.AddHours(1).ToUnixTimeMilliseconds()}{query}"));
}
