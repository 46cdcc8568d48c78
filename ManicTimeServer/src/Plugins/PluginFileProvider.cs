/*
 * Serves each plugin's static files from URLs shaped like /{pluginId}/{path}, creating one
 * PhysicalFileProvider per plugin on first use. When the path is empty or names no existing file,
 * the plugin's index.html is served instead. That file is rewritten by IndexFileInfo so its base
 * href equals the request path base plus the plugin id. Rewritten index files are cached by that
 * base and rebuilt when the original's length or timestamp changes. Directory listing and watching
 * throw NotSupportedException.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.Plugins;

public class PluginFileProvider : IFileProvider, IDisposable
{
    private readonly PluginStaticFileRootProvider _rootProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;

    private readonly ConcurrentDictionary<string, PhysicalFileProvider> _fileProviders =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds up to 1000 rewritten index files, keyed by the upper-cased path base.
    /// </summary>
    private readonly LruCache<string, IndexFileInfo> _indexFileInfoCache = new(1000);

    public PluginFileProvider(PluginStaticFileRootProvider rootProvider, IHttpContextAccessor httpContextAccessor)
    {
        _rootProvider = rootProvider;
        _httpContextAccessor = httpContextAccessor;
    }

    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        throw new NotSupportedException();
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        var (pluginId, fileProvider, filePath) = GetOrCreateFileProvider(subpath);
        if (fileProvider == null)
        {
            return new NotFoundFileInfo(subpath);
        }

        // A path with no file part, such as "/reports/", skips this lookup and falls through to
        // index.html, as does a path naming a missing file.
        if (filePath != "")
        {
            var fileInfo = fileProvider.GetFileInfo(filePath);
            if (fileInfo.Exists)
            {
                return fileInfo;
            }
        }

        var indexFileInfo = fileProvider.GetFileInfo("index.html");
        // Returns the missing index as is, so the request ends as not found.
        if (indexFileInfo.Exists == false)
        {
            return indexFileInfo;
        }

        return GetOrCreateIndexFileInfo(indexFileInfo, pluginId);
    }

    public IChangeToken Watch(string filter)
    {
        throw new NotSupportedException();
    }

    public void Dispose()
    {
        // Removes and disposes each cached provider.
        foreach (string id in _fileProviders.Keys)
        {
            if (_fileProviders.TryRemove(id, out PhysicalFileProvider? provider))
            {
                provider?.Dispose();
            }
        }
    }


    private (string? pluginId, PhysicalFileProvider? fileProvider, string filePath) GetOrCreateFileProvider(
        string subpath)
    {
        // For "/reports/js/app.js" the parts are "", "reports", "js" and "app.js": the second part
        // is the plugin id, and the rest is rejoined as "js/app.js".
        string[] parts = subpath.Split('/');
        if (parts.Length == 1 || parts[1] == "")
        {
            return (null, null, null!);
        }

        string pluginId = parts[1];
        if (_fileProviders.TryGetValue(pluginId, out PhysicalFileProvider? fileProvider) == false)
        {
            string? pluginRootPath = _rootProvider.GetRoot(pluginId);
            // An unknown plugin gets a null root, which Directory.Exists reports as missing, so it
            // resolves to not found and nothing is cached for it.
            if (Directory.Exists(pluginRootPath) == false)
            {
                return (null, null, null!);
            }

            // Only one provider is stored per id, even when two requests reach this point at the
            // same time.
            fileProvider = _fileProviders.GetOrAdd(pluginId,
                _ => new PhysicalFileProvider(pluginRootPath!));
        }

        string filePath = string.Join('/', parts.Skip(2));
        return (pluginId, fileProvider, filePath);
    }

    private IFileInfo GetOrCreateIndexFileInfo(IFileInfo originalIndexFileInfo, string? pluginId)
    {
        string pathBase = GetPathBase(pluginId);
        if (pathBase == "/")
        {
            return originalIndexFileInfo;
        }

        // Upper-casing matches the case-insensitive plugin ids, so "/Reports/" and "/reports/"
        // share one entry.
        string cacheKey = pathBase.ToUpperInvariant();
        if (_indexFileInfoCache.TryGetValue(cacheKey, out IndexFileInfo? info))
        {
            // A cached copy is reused only while the original still has the same length and
            // last-modified time; otherwise it is dropped and rebuilt.
            if (info!.OriginalFileInfo.Length == originalIndexFileInfo.Length &&
                info.OriginalFileInfo.LastModified == originalIndexFileInfo.LastModified)
            {
                return info;
            }

            _indexFileInfoCache.Remove(cacheKey);
        }

        info = new IndexFileInfo(originalIndexFileInfo, pathBase);
        _indexFileInfoCache[cacheKey] = info;
        return info;
    }

    private string GetPathBase(string? pluginId)
    {
        // Needs an active request. With path base "/mt" and plugin "reports" the result is
        // "/mt/reports/"; with no path base it is "/reports/".
        string? requestPathBase = _httpContextAccessor.HttpContext.Request.PathBase;
        string pathBase = string.IsNullOrEmpty(requestPathBase) ? "/" :
            requestPathBase.EndsWith("/") ? requestPathBase : $"{requestPathBase}/";
        if (pluginId != null)
        {
            pathBase += $"{pluginId}/";
        }

        return pathBase;
    }
}
