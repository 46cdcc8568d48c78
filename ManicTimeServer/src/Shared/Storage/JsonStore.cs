/*
 * Persists each store as one JSON file of a JsonDocument holding the records and the last issued
 * id. Reads take no lock. UpdateAsync reads, changes and writes under a per-file semaphore. It
 * writes to a temporary file and moves it into place, so a reader sees either the old file or the
 * new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Storage;

/// <summary>The records of one store and the last id handed out.</summary>
public class JsonDocument<T>
{
    public int LastId { get; set; }
    public List<T> Items { get; set; } = new();

    /// <summary>
    /// Ids start at 1 and grow by one; an issued id is kept only if the update that took it is
    /// written.
    /// </summary>
    public int NewId() => ++LastId;
}

/// <summary>
/// Keeps a list of records as one JSON file in the data folder: read whole, queried with LINQ,
/// changed under a lock and written atomically.
/// </summary>
public class JsonStore<T>
{
    /// <summary>
    /// Static and keyed by file path, so every JsonStore for the same name shares one semaphore,
    /// whatever its T.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();
    /// <summary>
    /// Auto writes a $type only where a value's runtime type differs from its declared type, so
    /// derived records read back as their own type.
    /// </summary>
    private static readonly JsonSerializerSettings SerializerSettings = new()
    {
        TypeNameHandling = TypeNameHandling.Auto,
        Formatting = Formatting.Indented
    };

    private readonly string _name;

    public JsonStore(string name)
    {
        _name = name;
    }

    public string FilePath => Path.Combine(ServerApp.DataFolder, _name + ".json");

    public async Task<List<T>> GetAllAsync(CancellationToken cancellationToken = default)
        => (await ReadAsync(cancellationToken).ConfigureAwait(false)).Items;

    public async Task<TResult> UpdateAsync<TResult>(Func<JsonDocument<T>, TResult> update, CancellationToken cancellationToken = default)
    {
        var path = FilePath;
        var semaphore = Locks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // If update throws, nothing is written and the finally block still releases the
            // semaphore.
            var result = update(document);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporaryPath = path + ".tmp";
            await File.WriteAllTextAsync(temporaryPath, JsonConvert.SerializeObject(document, SerializerSettings), cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, path, true);
            return result;
        }
        finally
        {
            semaphore.Release();
        }
    }

    public Task UpdateAsync(Action<JsonDocument<T>> update, CancellationToken cancellationToken = default)
        => UpdateAsync(document =>
        {
            update(document);
            return true;
        }, cancellationToken);

    private async Task<JsonDocument<T>> ReadAsync(CancellationToken cancellationToken)
    {
        var path = FilePath;
        if (!File.Exists(path))
            return new JsonDocument<T>();
        var text = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        // A file holding only JSON null reads as an empty document.
        return JsonConvert.DeserializeObject<JsonDocument<T>>(text, SerializerSettings) ?? new JsonDocument<T>();
    }
}
