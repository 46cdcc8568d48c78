/*
 * Shapes the screenshot data the server sends to web pages: a list per environment, each
 * screenshot with its size and URLs, and diffs keyed by time, size and whether the application
 * changed. ScreenshotListModel wraps one environment's screenshots with the timestamp that a later
 * request can send back to get only newer changes. ScreenshotSizeModel derives the thumbnail
 * dimensions from the full size using the storage service's thumbnail rule.
 */
using System;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Controllers.Shared;

/// <summary>An environment's screenshots and the timestamp to ask for later changes with.</summary>
public class ScreenshotListModel
{
    public ScreenshotListModel(string environmentId, ScreenshotModel[] screenshots, string updatedAfterTimestamp = null)
    {
        EnvironmentId = environmentId;
        // A null screenshot array becomes an empty one, so consumers can enumerate Screenshots
        // without a null check.
        Screenshots = screenshots ?? Array.Empty<ScreenshotModel>();
        UpdatedAfterTimestamp = updatedAfterTimestamp;
    }

    public string EnvironmentId { get; }

    public ScreenshotModel[] Screenshots { get; }

    public string UpdatedAfterTimestamp { get; }

    /// <summary>
    /// Only the environment id comes from the stored document. The screenshots and timestamp come
    /// from the caller, so the document's own screenshot data is not read here.
    /// </summary>
    public static ScreenshotListModel CreateListScreenshots(ScreenshotDocument document, ScreenshotModel[] updates, string timestamp)
        => new(document.EnvironmentId, updates, timestamp);
}

public class ScreenshotModel
{
    public ScreenshotModel(DateTime time, ScreenshotSizeModel size, bool applicationChanged, string screenshotFileUrl,
        string thumbnailUrl, int offsetHours)
    {
        Time = time;
        Size = size;
        ApplicationChanged = applicationChanged;
        ScreenshotFileUrl = screenshotFileUrl;
        ThumbnailUrl = thumbnailUrl;
        OffsetHours = offsetHours;
    }

    /// <summary>The local time the screenshot was taken at.</summary>
    public DateTime Time { get; }

    public ScreenshotSizeModel Size { get; }

    public bool ApplicationChanged { get; }

    public string ScreenshotFileUrl { get; }

    /// <summary>Null until the thumbnail is made.</summary>
    public string ThumbnailUrl { get; }

    public int OffsetHours { get; }
}

/// <summary>A screenshot's size and the size of its thumbnail.</summary>
public class ScreenshotSizeModel
{
    public int Width { get; init; }

    public int Height { get; init; }

    public int ThumbnailWidth { get; init; }

    public int ThumbnailHeight { get; init; }

    public static ScreenshotSizeModel GetScreenshotSize(int width, int height)
    {
        // Thumbnail dimensions come from ScreenshotCaptureFileService.GetThumbnailSize, so the
        // size reported to pages matches the thumbnails the storage makes from the same width and
        // height.
        var (thumbnailWidth, thumbnailHeight) = ScreenshotCaptureFileService.GetThumbnailSize(width, height);
        return new ScreenshotSizeModel { Width = width, Height = height, ThumbnailWidth = thumbnailWidth, ThumbnailHeight = thumbnailHeight };
    }
}

/// <summary>A screenshot that is new or changed since the timestamp asked for.</summary>
public class ScreenshotListUpdateDiff
{
    public ScreenshotListUpdateDiff(ScreenshotKey key, string screenshotFileUrl, string thumbnailUrl)
    {
        Key = key;
        ScreenshotFileUrl = screenshotFileUrl;
        ThumbnailUrl = thumbnailUrl;
    }

    public ScreenshotKey Key { get; }

    public string ScreenshotFileUrl { get; }

    public string ThumbnailUrl { get; }
}

/// <summary>
/// Being a record, two keys with the same time, width, height and application flag compare equal.
/// The nullable members let a key leave the size or the flag unset.
/// </summary>
public record ScreenshotKey(DateTimeOffset Time, int? Width, int? Height, bool? ApplicationChanged);
