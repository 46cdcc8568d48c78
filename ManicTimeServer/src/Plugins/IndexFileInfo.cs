/*
 * Wraps a plugin's index.html so that its `<base href>` points at the plugin's URL under the
 * current request path base. The constructor reads the original file once, rewrites it and keeps
 * the result as UTF-8 bytes. Every read stream is a read-only view over those bytes, while Name
 * and the cache checks still use the original file info.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Extensions.FileProviders;

namespace Oblatix.ManicTime.Server.Plugins;

public class IndexFileInfo : IFileInfo
{
    private const string BaseHrefAttr = "<base href=\"";

    private readonly string _pathBase;
    private readonly byte[] _content;

    public IndexFileInfo(IFileInfo originalFileInfo, string pathBase)
    {
        _pathBase = pathBase;
        OriginalFileInfo = originalFileInfo;
        // Content is fixed here; a changed original is only picked up by building a new instance.
        _content = Encoding.UTF8.GetBytes(UpdatePathBase(ReadOriginalFileContent()));
        Length = _content.Length;
        // Reports when the rewrite was made, not when the original file changed.
        LastModified = DateTimeOffset.Now;
    }

    public IFileInfo OriginalFileInfo { get; }
    public bool Exists => true;
    public long Length { get; }
    public string? PhysicalPath => null;
    public string Name => OriginalFileInfo.Name;
    public DateTimeOffset LastModified { get; }
    public bool IsDirectory => false;

    public Stream CreateReadStream()
    {
        return new MemoryStream(_content, false);
    }

    private string ReadOriginalFileContent()
    {
        using Stream originalStream = OriginalFileInfo.CreateReadStream();
        using var streamReader = new StreamReader(originalStream);
        return streamReader.ReadToEnd();
    }

    private string UpdatePathBase(string fileContent)
    {
        int hrefBaseIndex = fileContent.IndexOf(BaseHrefAttr, StringComparison.Ordinal);
        if (hrefBaseIndex < 0)
        {
            return fileContent;
        }

        hrefBaseIndex += BaseHrefAttr.Length;
        // Drops the one character right after the opening quote and inserts the path base there,
        // so `<base href="/">` with base "/mt/reports/" becomes `<base href="/mt/reports/">`; only
        // the first match is changed.
        return fileContent.Remove(hrefBaseIndex, 1).Insert(hrefBaseIndex, _pathBase);
    }
}
