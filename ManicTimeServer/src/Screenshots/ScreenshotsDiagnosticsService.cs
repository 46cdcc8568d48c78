/*
 * Deletes a user's screenshots in two steps. The database removes and returns every screenshot
 * document of the user. Each returned StorageId then names a folder that is deleted with all its
 * contents.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Screenshots.Storage;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>Upkeep of the screenshot storages: the storages of removed users.</summary>
public class ScreenshotsDiagnosticsService
{
    private readonly ScreenshotsDatabase _screenshotsDatabase;
    private readonly ScreenshotStorageService _screenshotStorageService;

    public ScreenshotsDiagnosticsService(ScreenshotsDatabase screenshotsDatabase, ScreenshotStorageService screenshotStorageService)
    {
        _screenshotsDatabase = screenshotsDatabase;
        _screenshotStorageService = screenshotStorageService;
    }

    /// <summary>Deletes every screenshot storage of the user, files and all.</summary>
    public async Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var documents = await _screenshotsDatabase.DeleteForUserAsync(userId, cancellationToken).ConfigureAwait(false);
        foreach (var document in documents)
        {
            var folder = _screenshotStorageService.GetStorageFolder(document.StorageId);
            // A folder that does not exist is skipped; each document is logged either way.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            ApplicationLog.WriteInfo($"Deleted screenshots of user {userId}, environment {document.EnvironmentId}.");
        }
    }
}
