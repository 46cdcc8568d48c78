using System;
using System.IO;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The content folder is resolved from the binaries' folder, not the working directory, so it is
/// the same however the process is started.
/// </summary>
public static class FileServer
{
    /// <summary>The server's own content files beside its binaries (a copy of wwwroot/assets, see the project file).</summary>
    public static string ContentFolder => Path.Combine(AppContext.BaseDirectory, "Content");
}
