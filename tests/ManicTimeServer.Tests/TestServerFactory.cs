/*
 * Runs Program in memory through WebApplicationFactory, with the DataFolder setting pointed at a
 * new temporary folder. It adds a logger provider that appends every formatted log message to
 * Logs, so tests can assert on what the server logged. Dispose shuts the host down first and only
 * then deletes the folder.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server;

namespace ManicTimeServer.Tests;

/// <summary>The server as Program builds it, on a fresh data folder, with its log kept in Logs.</summary>
public class TestServerFactory : WebApplicationFactory<Program>
{
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("mts-test-").FullName;

    /// <summary>
    /// Concurrent because requests log from server threads while the test reads.
    /// </summary>
    public ConcurrentQueue<string> Logs { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataFolder", DataFolder);
        builder.ConfigureServices(services => services.AddLogging(l => l.AddProvider(new ListLoggerProvider(Logs))));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }

    /// <summary>
    /// One instance serves every category, enables every level and ignores scopes. Only the
    /// formatted message is kept; level, category and exception are dropped.
    /// </summary>
    private sealed class ListLoggerProvider(ConcurrentQueue<string> logs) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public void Dispose() { }
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => logs.Enqueue(formatter(state, exception));
    }
}
