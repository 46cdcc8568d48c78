/*
 * Keeps one record per user and environment in a JSON store, each giving the storage id that names
 * the screenshot folder. Lookups read the whole store and match by exact string equality. Every
 * change goes through JsonStore.UpdateAsync, which rereads the file under its lock before changing
 * it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

/// <summary>The screenshot storages, one per (user, environment), each with its own storage id.</summary>
public class ScreenshotsDatabase
{
    private readonly JsonStore<ScreenshotDocument> _store = new("ScreenshotStorages");

    public async Task<ScreenshotDocument> GetAsync(string userId, string environmentId, CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(d => d.UserId == userId && d.EnvironmentId == environmentId);

    public async Task<ScreenshotDocument[]> GetAllAsync(CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToArray();

    /// <summary>The storage of the user's environment, made with a new storage id the first time it is asked for; the file is written only then.</summary>
    public async Task<ScreenshotDocument> GetOrCreateAsync(string userId, string environmentId, CancellationToken cancellationToken)
        => await GetAsync(userId, environmentId, cancellationToken).ConfigureAwait(false)
           ?? await _store.UpdateAsync(doc =>
        {
            // The lookup is repeated under the store's lock, so two callers that both missed in
            // GetAsync end up with one record, not two.
            var document = doc.Items.FirstOrDefault(d => d.UserId == userId && d.EnvironmentId == environmentId);
            if (document == null)
            {
                // The storage id is a GUID in "N" format, 32 hex digits with no hyphens, which
                // passes GetStorageFolder's checks.
                document = new ScreenshotDocument
                {
                    Id = doc.NewId(),
                    UserId = userId,
                    EnvironmentId = environmentId,
                    StorageId = Guid.NewGuid().ToString("N")
                };
                doc.Items.Add(document);
            }
            return document;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>Removes the user's storages and returns them.</summary>
    public Task<ScreenshotDocument[]> DeleteForUserAsync(string userId, CancellationToken cancellationToken)
        => _store.UpdateAsync(doc =>
        {
            // The matches are copied before RemoveAll, so the caller still gets the removed
            // records, for example their storage ids.
            var removed = doc.Items.Where(d => d.UserId == userId).ToArray();
            doc.Items.RemoveAll(d => d.UserId == userId);
            return removed;
        }, cancellationToken);

    public Task SetErrorAsync(string storageId, string error, CancellationToken cancellationToken)
        => _store.UpdateAsync(doc =>
        {
            // Every record with that storage id gets the error and the current UTC time; when
            // nothing matches, the file is still rewritten unchanged.
            foreach (var document in doc.Items.Where(d => d.StorageId == storageId))
            {
                document.LastError = error;
                document.LastErrorTime = DateTime.UtcNow;
            }
        }, cancellationToken);
}
