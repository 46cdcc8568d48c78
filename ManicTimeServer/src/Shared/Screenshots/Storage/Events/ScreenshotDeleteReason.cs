namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Events;

/// <summary>Why a screenshot was deleted: an edit of the timeline's data or another request.</summary>
public enum ScreenshotDeleteReason
{
    /// <summary>
    /// This value is only written to the log by DeleteCaptureFileAsync.
    /// </summary>
    Other,
    Edit
}
