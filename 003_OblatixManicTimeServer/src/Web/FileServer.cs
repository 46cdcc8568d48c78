using System;
using System.IO;

namespace Oblatix.ManicTime.Server.Web;

public static class FileServer
{
    /// <summary>The server's static files (wwwroot beside its binaries).</summary>
    public static string ContentFolder => Path.Combine(AppContext.BaseDirectory, "wwwroot");
}
