/*
 * Maps a storage id to its folder and builds CaptureFile records holding both file names and their
 * full paths in that folder.
 */
using System;
using System.IO;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

/// <summary>Where the screenshot files of a storage are kept: Screenshots/&lt;storage id&gt; in the data folder.</summary>
public class ScreenshotStorageService
{
    public string GetStorageFolder(string storageId)
    {
        // Path separators are among the invalid file name characters, so together with the ".."
        // check the id must name one folder directly under Screenshots; any other id throws
        // ArgumentException.
        if (string.IsNullOrEmpty(storageId) || storageId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || storageId.Contains(".."))
            throw new ArgumentException($"Invalid screenshot storage id '{storageId}'.", nameof(storageId));
        return Path.Combine(ServerApp.DataFolder, "Screenshots", storageId);
    }

    public CaptureFile CreateCaptureFile(int userId, string storageId, DateTimeOffset time, int? width, int? height,
        long? fileSize, bool? appChanged, string extension)
    {
        var folder = GetStorageFolder(storageId);
        // Both names come from the same values, so a screenshot and its thumbnail differ only by
        // the suffix.
        var fileName = CaptureFileHelper.GetFileName(time, width, height, fileSize, appChanged, extension);
        var thumbnailFileName = CaptureFileHelper.GetFileName(time, width, height, fileSize, appChanged, extension, true);
        return new CaptureFile
        {
            UserId = userId,
            StorageId = storageId,
            Time = time,
            Width = width,
            Height = height,
            FileSize = fileSize,
            AppChanged = appChanged,
            Extension = extension,
            FileName = fileName,
            FilePath = Path.Combine(folder, fileName),
            ThumbnailFileName = thumbnailFileName,
            ThumbnailFilePath = Path.Combine(folder, thumbnailFileName)
        };
    }
}
