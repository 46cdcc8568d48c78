/*
 * A static logging entry point whose factory drops everything until a real one is assigned. Each
 * write creates a logger of category ManicTimeServer from whatever factory is current at that
 * moment.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>The server's application log, written into the ASP.NET Core log.</summary>
public static class ApplicationLog
{
    public static ILoggerFactory LoggerFactory { get; set; } = NullLoggerFactory.Instance;

    private static ILogger Logger => LoggerFactory.CreateLogger("ManicTimeServer");

    public static void WriteError(Exception exception) => Logger.LogError(exception, "{Message}", exception.Message);

    public static void WriteError(string message) => Logger.LogError("{Message}", message);

    public static void WriteInfo(string message) => Logger.LogInformation("{Message}", message);
}
