/*
 * Keeps settings in one JSON file in the data folder, as a top-level object per scope key holding
 * key/value pairs. Every snapshot or updater parses the file again and takes one scope from it. An
 * updater also records its Set and Delete calls. CommitAsync replays only those calls on the
 * file's current content under a static lock, so updaters in this process that touch different
 * keys don't overwrite each other. Writes go to a temporary file that then replaces the settings
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    T Get<T>(string key);
}

public record SettingsScope(string ScopeType, string ScopeId)
{
    public static readonly SettingsScope Global = new("Global", "");

    /// <summary>
    /// The global scope's key is just "Global"; any other scope joins type and id, e.g. ("User",
    /// "5") gives "User/5".
    /// </summary>
    public string Key => ScopeType == Global.ScopeType ? ScopeType : ScopeType + "/" + ScopeId;
}

/// <summary>Application settings, kept in Settings.json in the data folder: dotted keys per scope.</summary>
public class GlobalAppSettings
{
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    internal static string FilePath => Path.Combine(ServerApp.DataFolder, "Settings.json");

    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshotForGlobalScope();

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => new GlobalAppSettingsSnapshot(ReadScope(SettingsScope.Global));

    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope scope) => new GlobalAppSettingsSnapshot(ReadScope(scope));

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
        => GetUpdaterAsync(null, cancellationToken);

    public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes = null, CancellationToken cancellationToken = default)
    {
        // Only the first scope passed is used; a null or empty array means the global scope.
        var scope = scopes?.FirstOrDefault() ?? SettingsScope.Global;
        return Task.FromResult(new GlobalAppSettingsUpdater(scope, ReadScope(scope)));
    }

    /// <summary>
    /// A missing file, a missing scope, or a scope value that isn't an object all give an empty
    /// object.
    /// </summary>
    internal static JObject ReadScope(SettingsScope scope)
        => ReadFile()[scope.Key] as JObject ?? new JObject();

    private static JObject ReadFile()
    {
        var path = FilePath;
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    /// <summary>
    /// The file is read again inside the lock, so the change applies to the latest content and not
    /// to what the updater read when it was created.
    /// </summary>
    internal static async Task WriteScopeAsync(SettingsScope scope, Action<JObject> change, CancellationToken cancellationToken)
    {
        await FileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var file = ReadFile();
            var values = file[scope.Key] as JObject ?? new JObject();
            change(values);
            file[scope.Key] = values;
            var path = FilePath;
            // Writing ".tmp" and then moving it over the original replaces the settings file in
            // one step instead of rewriting it in place.
            await File.WriteAllTextAsync(path + ".tmp", file.ToString(Formatting.Indented), cancellationToken).ConfigureAwait(false);
            File.Move(path + ".tmp", path, true);
        }
        finally
        {
            FileLock.Release();
        }
    }
}

public class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
{
    protected readonly JObject Values;

    public GlobalAppSettingsSnapshot(JObject values)
    {
        Values = values;
    }

    public T Get<T>(string key)
    {
        var token = Values[key];
        // A missing key or a JSON null gives default(T), e.g. 0 for int or null for a class; any
        // other token is converted by ToObject.
        return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
    }
}

/// <summary>Changes to one scope of the settings; nothing is written before CommitAsync.</summary>
public class GlobalAppSettingsUpdater : GlobalAppSettingsSnapshot, IDisposable
{
    private readonly SettingsScope _scope;
    private readonly Dictionary<string, JToken> _changes = new();

    public GlobalAppSettingsUpdater(SettingsScope scope, JObject values) : base(values)
    {
        _scope = scope;
    }

    public void Set(string key, object value)
    {
        var token = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        // Values changes at once, so Get on this updater sees the new value before commit;
        // _changes keeps only the last token per key.
        Values[key] = token;
        _changes[key] = token;
    }

    public void Delete(string key)
    {
        Values.Remove(key);
        // A null entry marks a deletion, which CommitAsync turns into Remove; Set(key, null)
        // instead stores a JSON null.
        _changes[key] = null;
    }

    public IEnumerable<string> GetAllRootKeys() => Values.Properties().Select(p => p.Name).ToArray();

    public Task CommitAsync(CancellationToken cancellationToken = default)
        => GlobalAppSettings.WriteScopeAsync(_scope, values =>
        {
            // Keys not in _changes keep whatever the file holds at commit time, even if another
            // writer changed them after this updater read.
            foreach (var (key, token) in _changes)
            {
                if (token == null) values.Remove(key);
                else values[key] = token;
            }
        }, cancellationToken);

    public void Dispose()
    {
    }
}

/// <summary>Reads the global scope of the settings file, as the setup does before the server runs.</summary>
public class SettingsFileUpdater
{
    public IGlobalAppSettingsSnapshot GetSnapshot() => new GlobalAppSettingsSnapshot(GlobalAppSettings.ReadScope(SettingsScope.Global));
}
