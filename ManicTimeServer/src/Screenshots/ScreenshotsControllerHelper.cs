/*
 * Gives the screenshot controllers three things for one timeline environment: screenshot lists,
 * thumbnail generation and file bytes. Each public method first calls GetOwnerAsync. It refuses
 * when screenshots are disabled, the environment is unknown or has no owner, or the user lacks
 * read access; otherwise it yields the owner's id. The owner id and environment id find the
 * screenshot document, whose StorageId leads to the folder of files. Lists come back as diffs with
 * URLs pointing at ScreenshotsController, plus a ticks timestamp the caller sends back to get only
 * later changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.Shared;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// StatusCode, when set, is the HTTP status ScreenshotsController answers with.
/// </summary>
public record ScreenshotHelperError(string ErrorMessage, int? StatusCode);

/// <summary>
/// Updates pairs the ticks timestamp to pass back as updatedAfterTimestamp with the diffs of the
/// returned screenshots.
/// </summary>
public record ScreenshotHelperResult(ScreenshotHelperError Error, ScreenshotDocument Document = null,
    (string, ScreenshotListUpdateDiff[])? Updates = null);

/// <summary>
/// Error and ImageStream both null means there is no such file.
/// </summary>
public record ScreenshotHelperImageStreamResult(ScreenshotHelperError Error, MemoryStream ImageStream = null, string Extension = null);

/// <summary>
/// The screenshots of an environment for the controllers: the environment's owner's storage, read by a user who may
/// read the environment's timelines. The screenshot URLs are those ScreenshotsController answers.
/// </summary>
public class ScreenshotsControllerHelper
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly ScreenshotsDatabase _screenshotsDatabase;
    private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;
    private readonly ScreenshotStorageService _screenshotStorageService;

    public ScreenshotsControllerHelper(
        GlobalAppSettings globalAppSettings,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        TimelineServiceHelper timelineServiceHelper,
        ScreenshotsDatabase screenshotsDatabase,
        ScreenshotCaptureFileService screenshotCaptureFileService,
        ScreenshotStorageService screenshotStorageService)
    {
        _globalAppSettings = globalAppSettings;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineServiceHelper = timelineServiceHelper;
        _screenshotsDatabase = screenshotsDatabase;
        _screenshotCaptureFileService = screenshotCaptureFileService;
        _screenshotStorageService = screenshotStorageService;
    }

    /// <summary>The screenshots taken in the range that changed after the timestamp (all of them without one).</summary>
    public async Task<ScreenshotHelperResult> GetScreenshots(DateTimeOffset? fromTime, DateTimeOffset? toTime,
        string environmentId, string updatedAfterTimestamp, CancellationToken cancellationToken)
    {
        var (error, ownerId) = await GetOwnerAsync(environmentId, cancellationToken).ConfigureAwait(false);
        if (error != null)
            return new ScreenshotHelperResult(error);

        // Unlike the other methods, the list gets or creates the document, so an environment
        // without screenshots still gets one.
        var document = await _screenshotsDatabase.GetOrCreateAsync(ownerId.ToString(), environmentId, cancellationToken).ConfigureAwait(false);
        // The timestamp is taken before the files are read. A file written during the listing
        // therefore has a later write time and comes back on the next call.
        var timestamp = DateTime.UtcNow.Ticks;
        // A missing or unparsable timestamp, such as "abc", gives null, and then every screenshot
        // in the range is returned.
        long? after = long.TryParse(updatedAfterTimestamp, out var ticks) ? ticks : null;
        // An open end of the range becomes DateTime.MinValue or DateTime.MaxValue.
        var files = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(ownerId, document.StorageId,
            fromTime?.UtcDateTime ?? DateTime.MinValue, toTime?.UtcDateTime ?? DateTime.MaxValue, CaptureFileOrder.TakenTime,
            cancellationToken).ConfigureAwait(false);
        // The comparison is strict: a file last written exactly at the passed ticks is not
        // returned again.
        var updates = files
            .Where(f => after == null || GetChangedTicks(f) > after)
            .Select(f => CreateDiff(environmentId, f))
            .ToArray();
        return new ScreenshotHelperResult(null, document, (timestamp.ToString(), updates));
    }

    /// <summary>Makes the missing thumbnails of the screenshots taken at the time.</summary>
    public async Task<ScreenshotHelperResult> GenerateThumbnail(string environmentId, DateTimeOffset time, CancellationToken cancellationToken)
    {
        var (error, ownerId) = await GetOwnerAsync(environmentId, cancellationToken).ConfigureAwait(false);
        if (error != null)
            return new ScreenshotHelperResult(error);

        var document = await _screenshotsDatabase.GetAsync(ownerId.ToString(), environmentId, cancellationToken).ConfigureAwait(false);
        // No document means no files. The one-second window is narrowed to files whose Time equals
        // the requested time exactly.
        var files = document == null
            ? Array.Empty<CaptureFile>()
            : (await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(ownerId, document.StorageId, time.UtcDateTime,
                time.UtcDateTime.AddSeconds(1), CaptureFileOrder.TakenTime, cancellationToken).ConfigureAwait(false))
                .Where(f => f.Time == time)
                .ToArray();
        // Also the answer when the environment has no screenshot document.
        if (files.Length == 0)
            return new ScreenshotHelperResult(new ScreenshotHelperError("Screenshot not found.", 404));

        foreach (var file in files)
        {
            // Only InvalidDataException is caught. It is logged, recorded as the storage's error,
            // and answered with 500. Thumbnails already made stay, and later files are not tried;
            // other exceptions propagate.
            try
            {
                await _screenshotCaptureFileService.CreateThumbnailAsync(file, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException e)
            {
                ApplicationLog.WriteError(e);
                // The document cannot be null here, since files exist only when it was found.
                await _screenshotsDatabase.SetErrorAsync(document.StorageId, e.Message, cancellationToken).ConfigureAwait(false);
                return new ScreenshotHelperResult(new ScreenshotHelperError(e.Message, 500));
            }
        }

        // Diffs for all files at that time, now carrying thumbnail URLs for thumbnails that exist.
        return new ScreenshotHelperResult(null, document,
            (DateTime.UtcNow.Ticks.ToString(), files.Select(f => CreateDiff(environmentId, f)).ToArray()));
    }

    /// <summary>The bytes of a screenshot or thumbnail file; no stream when there is no such file.</summary>
    public async Task<ScreenshotHelperImageStreamResult> GetImageStream(string environmentId, string fileName, CancellationToken cancellationToken)
    {
        // The name must match the capture-file pattern, which also yields the extension. It must
        // also equal its own file-name part, so a name such as "../a.jpg" is refused. Both checks
        // run before any access check.
        if (!CaptureFileHelper.TryParseFileName(fileName, out _, out _, out _, out _, out _, out var extension, out _)
            || Path.GetFileName(fileName) != fileName)
            return new ScreenshotHelperImageStreamResult(new ScreenshotHelperError("Invalid resource.", 400));

        var (error, ownerId) = await GetOwnerAsync(environmentId, cancellationToken).ConfigureAwait(false);
        if (error != null)
            return new ScreenshotHelperImageStreamResult(error);

        var document = await _screenshotsDatabase.GetAsync(ownerId.ToString(), environmentId, cancellationToken).ConfigureAwait(false);
        // The file is looked for directly in the storage folder of the document.
        var path = document == null ? null : Path.Combine(_screenshotStorageService.GetStorageFolder(document.StorageId), fileName);
        // No error and no stream, which the controller answers with 404.
        if (path == null || !File.Exists(path))
            return new ScreenshotHelperImageStreamResult(null);

        // Example: "JPG" becomes "jpg" and then "jpeg"; "png" stays "png".
        var type = extension.ToLowerInvariant();
        return new ScreenshotHelperImageStreamResult(null,
            new MemoryStream(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)),
            type == "jpg" ? "jpeg" : type);
    }

    /// <summary>
    /// The environment id is escaped as a path segment. The result matches the route of
    /// ScreenshotsController.Get.
    /// </summary>
    public static string GetFileUrl(string environmentId, string fileName)
        => $"/ui-api/screenshots/{Uri.EscapeDataString(environmentId)}/{fileName}";

    /// <summary>
    /// Returns an error and 0, or null and the owner id. The checks run in order: screenshots
    /// enabled (else 400), environment with an owner (else 404), read access (else 403).
    /// </summary>
    private async Task<(ScreenshotHelperError, int)> GetOwnerAsync(string environmentId, CancellationToken cancellationToken)
    {
        if (!_globalAppSettings.GetSnapshot().GetScreenshotsSettings().Enabled)
            return (new ScreenshotHelperError("Screenshots disabled.", 400), 0);

        var environment = string.IsNullOrEmpty(environmentId)
            ? null
            : await _timelineEnvironmentDatabase.GetAsync(environmentId, cancellationToken).ConfigureAwait(false);
        if (environment?.OwnerId == null)
            return (new ScreenshotHelperError("Environment not found.", 404), 0);

        var ownerId = environment.OwnerId.Value;
        // Falls back to the environment id when the environment has no device name.
        var deviceDisplayName = environment.Environment?.DeviceName ?? environmentId;
        if (!await _timelineServiceHelper.HasAccessToTimelineAsync(ownerId, deviceDisplayName, environmentId,
                TimelineAccessType.Read, cancellationToken).ConfigureAwait(false))
            return (new ScreenshotHelperError("Access denied.", 403), 0);

        return (null, ownerId);
    }

    /// <summary>
    /// A screenshot counts as changed at the later write time of its file and its thumbnail; a
    /// missing thumbnail counts as 0. Making a thumbnail therefore puts the screenshot back in the
    /// next list.
    /// </summary>
    private static long GetChangedTicks(CaptureFile file)
        => Math.Max(File.GetLastWriteTimeUtc(file.FilePath).Ticks,
            File.Exists(file.ThumbnailFilePath) ? File.GetLastWriteTimeUtc(file.ThumbnailFilePath).Ticks : 0);

    /// <summary>
    /// The thumbnail URL stays null until the thumbnail file exists.
    /// </summary>
    private static ScreenshotListUpdateDiff CreateDiff(string environmentId, CaptureFile file)
        => new(new ScreenshotKey(file.Time, file.Width, file.Height, file.AppChanged),
            GetFileUrl(environmentId, file.FileName),
            File.Exists(file.ThumbnailFilePath) ? GetFileUrl(environmentId, file.ThumbnailFileName) : null);
}
