/*
 * Works on a storage's screenshot files directly in its folder, using the names from
 * CaptureFileHelper as the only source of each capture's metadata. Listing parses each file name,
 * rebuilds a CaptureFile through the storage service and filters by time. Thumbnails are made on
 * demand next to their screenshot, and deletion removes both files. All file work is synchronous
 * except the thumbnail write.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;
using SkiaSharp;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

public enum CaptureFileOrder
{
    /// <summary>
    /// Sorts by the taken instant, ascending; DateTimeOffset compares the UTC moment, so captures
    /// with different offsets still sort correctly.
    /// </summary>
    TakenTime
}

/// <summary>The screenshot files of a storage: listing by taken time, thumbnails and deletion.</summary>
public class ScreenshotCaptureFileService
{
    public const int MaxThumbnailWidth = 320;
    public const int MaxThumbnailHeight = 240;

    private readonly ScreenshotStorageService _screenshotStorageService;

    public ScreenshotCaptureFileService(ScreenshotStorageService screenshotStorageService)
    {
        _screenshotStorageService = screenshotStorageService;
    }

    /// <summary>The screenshots (not thumbnails) taken from <paramref name="from"/> up to <paramref name="to"/>, both in UTC.</summary>
    public Task<CaptureFile[]> GetScreenshotsInRangeAsync(int? userId, string storageId, DateTime from, DateTime to,
        CaptureFileOrder order, CancellationToken cancellationToken)
    {
        var folder = _screenshotStorageService.GetStorageFolder(storageId);
        // A storage whose folder does not exist yet has no screenshots and gives an empty array
        // rather than an error.
        if (!Directory.Exists(folder))
            return Task.FromResult(Array.Empty<CaptureFile>());

        // Names that do not parse, thumbnails and leftover ".tmp" files (whose last underscore
        // part is then not a valid flag) are dropped; the range is half-open, so a capture taken
        // exactly at to is left out.
        var files = Directory.EnumerateFiles(folder)
            .Select(p => CaptureFileHelper.TryParseFileName(Path.GetFileName(p), out var time, out var width, out var height,
                out var fileSize, out var appChanged, out var extension, out var hasMaxSize) && !hasMaxSize
                ? _screenshotStorageService.CreateCaptureFile(userId ?? 0, storageId, time, width, height, fileSize, appChanged, extension)
                : null)
            .Where(f => f != null && f.Time.UtcDateTime >= from && f.Time.UtcDateTime < to);
        return Task.FromResult((order == CaptureFileOrder.TakenTime ? files.OrderBy(f => f.Time) : files).ToArray());
    }

    public Task DeleteCaptureFileAsync(CaptureFile captureFile, ScreenshotDeleteReason reason, CancellationToken cancellationToken)
    {
        // It counts as not found only when neither file exists; File.Delete does nothing for a
        // missing file, so a screenshot without a thumbnail, or a lone thumbnail, still deletes.
        if (!File.Exists(captureFile.FilePath) && !File.Exists(captureFile.ThumbnailFilePath))
            throw new NotFoundException("Screenshot does not exist: " + captureFile.FileName);
        File.Delete(captureFile.FilePath);
        File.Delete(captureFile.ThumbnailFilePath);
        ApplicationLog.WriteInfo($"Screenshot {captureFile.FileName} of user {captureFile.UserId} deleted ({reason}).");
        return Task.CompletedTask;
    }

    /// <summary>Writes the screenshot's thumbnail, scaled to fit the maximum thumbnail size, unless it is there already.</summary>
    public async Task CreateThumbnailAsync(CaptureFile captureFile, CancellationToken cancellationToken)
    {
        if (File.Exists(captureFile.ThumbnailFilePath))
            return;

        byte[] thumbnail;
        // SKBitmap.Decode returns null for a file it cannot read as an image.
        using (var bitmap = SKBitmap.Decode(captureFile.FilePath)
            ?? throw new InvalidDataException("Screenshot is not a readable image: " + captureFile.FileName))
        {
            var (width, height) = GetThumbnailSize(bitmap.Width, bitmap.Height);
            using var scaled = bitmap.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            using var image = SKImage.FromBitmap(scaled);
            // The thumbnail is encoded in the screenshot's own format, so its content matches the
            // extension in its name; 85 is the encoder quality.
            using var data = image.Encode(GetImageFormat(captureFile.Extension), 85);
            thumbnail = data.ToArray();
        }

        // Writing to a temporary file and then moving it over the target keeps readers from seeing
        // a half-written thumbnail.
        var temporaryPath = captureFile.ThumbnailFilePath + ".tmp";
        await File.WriteAllBytesAsync(temporaryPath, thumbnail, cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, captureFile.ThumbnailFilePath, true);
    }

    public static (int Width, int Height) GetThumbnailSize(int width, int height)
    {
        // The smaller ratio wins and is capped at 1, so images only shrink: 1920x1080 gives
        // min(0.167, 0.222) = 0.167, so 320x180, while 100x50 stays 100x50. Max(1, ...) keeps at
        // least one pixel: 10000x10 scales to 320x0.32 and becomes 320x1.
        var scale = Math.Min(1d, Math.Min((double)MaxThumbnailWidth / width, (double)MaxThumbnailHeight / height));
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// Any extension other than jpg, jpeg or webp is encoded as PNG.
    /// </summary>
    private static SKEncodedImageFormat GetImageFormat(string extension)
        => extension.ToLowerInvariant() switch
        {
            "jpg" or "jpeg" => SKEncodedImageFormat.Jpeg,
            "webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png
        };
}
