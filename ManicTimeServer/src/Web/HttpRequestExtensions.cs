using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Leading '~' and '/' are trimmed, so "~/a", "/a" and "a" all give exactly one slash after
/// PathBase.
/// </summary>
public static class HttpRequestExtensions
{
    /// <summary>The absolute URL of a path relative to the server's root, as the request reached it.</summary>
    public static string GetAbsoluteUrl(this HttpRequest request, string relativeUrl)
        => $"{request.Scheme}://{request.Host}{request.PathBase}/{relativeUrl.TrimStart('~', '/')}";
}
