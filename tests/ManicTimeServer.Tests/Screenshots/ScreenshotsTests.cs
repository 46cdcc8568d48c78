using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;
using Xunit;

namespace ManicTimeServer.Tests.Screenshots;

public class ScreenshotsTests
{
    [Fact]
    public void FileNamesParseAsTheyAreFormed()
    {
        var time = new DateTimeOffset(2024, 5, 14, 8, 30, 5, TimeSpan.FromHours(-5.5));
        var file = new ScreenshotStorageService().CreateCaptureFile(1, "s1", time, 1920, 1080, 1234, true, "png");
        Assert.Equal("2024-05-14_08-30-05_-05-30_1920_1080_1234_1.png", file.FileName);

        Assert.True(CaptureFileHelper.TryParseFileName(file.ThumbnailFileName, out var parsed, out var width, out var height,
            out var size, out var appChanged, out var extension, out var hasMaxSize));
        Assert.Equal((time, time.Offset, 1920, 1080, 1234L, true, "png", true),
            (parsed, parsed.Offset, width.Value, height.Value, size.Value, appChanged.Value, extension, hasMaxSize));

        Assert.True(CaptureFileHelper.TryParseFileName("2024-05-14_08-30-05_+00-00____.jpg", out _, out width, out _, out _, out appChanged, out _, out hasMaxSize));
        Assert.Equal((null, null, false), (width, appChanged, hasMaxSize));
        Assert.False(CaptureFileHelper.TryParseFileName("2024-05-14_08-30-05_+00-00_1_2_3.png", out _, out _, out _, out _, out _, out _, out _));
        Assert.False(CaptureFileHelper.TryParseFileName("2024-13-14_08-30-05_+00-00_1_2_3_0.png", out _, out _, out _, out _, out _, out _, out _));
    }

    [Fact]
    public async Task DeletingAUsersScreenshotsRemovesTheirStorages()
    {
        using var server = new TestServerFactory();
        server.CreateClient();
        var database = ServerApp.Container.Resolve<ScreenshotsDatabase>();
        var storage = ServerApp.Container.Resolve<ScreenshotStorageService>();
        var mine = await database.GetOrCreateAsync("7", "env", default);
        var other = await database.GetOrCreateAsync("8", "env", default);
        Assert.Equal(mine.StorageId, (await database.GetOrCreateAsync("7", "env", default)).StorageId);
        Directory.CreateDirectory(storage.GetStorageFolder(mine.StorageId));
        Directory.CreateDirectory(storage.GetStorageFolder(other.StorageId));

        await ServerApp.Container.Resolve<ScreenshotsDiagnosticsService>().DeleteScreenshotsForUserAsync("7", default);

        Assert.Null(await database.GetAsync("7", "env", default));
        Assert.False(Directory.Exists(storage.GetStorageFolder(mine.StorageId)));
        Assert.True(Directory.Exists(storage.GetStorageFolder(other.StorageId)));
    }
}
