using System;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

/// <summary>The screenshot storage of one user's environment: its files live in the storage's folder.</summary>
public class ScreenshotDocument
{
    public int Id { get; set; }

    /// <summary>
    /// This is a string id, while CaptureFile.UserId is an int.
    /// </summary>
    public string UserId { get; set; }

    public string EnvironmentId { get; set; }

    /// <summary>
    /// This is the folder name under Screenshots. ScreenshotsDatabase makes it as 32 hex digits.
    /// </summary>
    public string StorageId { get; set; }

    /// <summary>The last error met while reading or converting this storage's files.</summary>
    public string LastError { get; set; }

    /// <summary>
    /// The time is in UTC, as set by SetErrorAsync.
    /// </summary>
    public DateTime? LastErrorTime { get; set; }
}

/// <summary>One screenshot file of a storage.</summary>
public class CaptureFile
{
    public int UserId { get; init; }

    public string StorageId { get; init; }

    /// <summary>
    /// Time keeps the offset written in the file name.
    /// </summary>
    public DateTimeOffset Time { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    public long? FileSize { get; init; }

    public bool? AppChanged { get; init; }

    public string Extension { get; init; }

    public string FileName { get; init; }

    public string FilePath { get; init; }

    public string ThumbnailFileName { get; init; }

    public string ThumbnailFilePath { get; init; }
}
