/*
 * Checks plugin hosting on a full test server: static files from a plugin's wwwroot, a built
 * plugin loaded at startup, the tag source reader, and plugin environment ids. The constructor
 * writes a minimal plugin with spec id teststatic into the server's plugins folder before any
 * server is created, and Dispose removes it. That way each test's server finds the plugin when it
 * starts.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.TagSources;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

namespace ManicTimeServer.Tests.Plugins;

public class PluginInfrastructureTests : IDisposable
{
    /// <summary>
    /// Lives in the real plugins folder the server reads at startup, so it is deleted after each
    /// test.
    /// </summary>
    private readonly string _pluginFolder = Path.Combine(Program.PluginsFolder, "Test.StaticPlugin");

    public PluginInfrastructureTests()
    {
        Directory.CreateDirectory(Path.Combine(_pluginFolder, "wwwroot"));
        File.WriteAllText(Path.Combine(_pluginFolder, PluginManager.SpecFileName), "{ \"Id\": \"teststatic\" }");
        // The base href of / is what the server must rewrite to the plugin's path when it serves
        // index.html.
        File.WriteAllText(Path.Combine(_pluginFolder, "wwwroot", "index.html"), "<html><head><base href=\"/\"></head></html>", System.Text.Encoding.UTF8);
        File.WriteAllText(Path.Combine(_pluginFolder, "wwwroot", "app.js"), "console.log(1);");
    }

    public void Dispose() => Directory.Delete(_pluginFolder, true);

    [Fact]
    public async Task PluginFilesAreServedAndOtherPathsGetIndexWithBaseHref()
    {
        using var server = new TestServerFactory();
        var client = server.CreateClient();

        // An existing file under the plugin's id is served unchanged.
        Assert.Equal("console.log(1);", await client.GetStringAsync("/teststatic/app.js"));
        // A path with no matching file falls back to index.html, with its base href set to
        // /teststatic/.
        var index = await client.GetAsync("/teststatic/some/route");
        Assert.Contains("<base href=\"/teststatic/\">", await index.Content.ReadAsStringAsync());
        // The Content-Length header must match the rewritten body, which is longer than the file
        // on disk.
        Assert.Equal((await index.Content.ReadAsByteArrayAsync()).Length, index.Content.Headers.ContentLength);
        // An unknown plugin id gets 404 rather than another plugin's index.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/otherplugin/app.js")).StatusCode);
    }

    [Fact]
    public async Task BuiltPluginIsLoadedAtStartAndItsControllersAnswer()
    {
        using var server = new TestServerFactory();
        var response = await server.CreateClient().GetAsync("/ui-api/googlecalendar/settings");

        // 401 shows that the plugin's controller route exists and requires sign-in.
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // The plugin must also have loaded successfully and registered both a connection and an
        // external activity reader under its id.
        Assert.Contains(server.Services.GetRequiredService<PluginManager>().GetInstalledPlugins(), p => p.Spec.Id == "ManicTime.Server.GoogleCalendar" && p.State == PluginState.Success);
        Assert.NotNull(server.Services.GetRequiredService<ConnectionRegistry>().Get("ManicTime.Server.GoogleCalendar"));
        Assert.NotNull(server.Services.GetRequiredService<TimelineSourceRegistry>().GetExternalSourceActivityReader("ManicTime.Server.GoogleCalendar"));
    }

    [Fact]
    public async Task TagSourceReaderReadsEveryRegisteredSourceAndSkipsNulls()
    {
        using var server = new TestServerFactory();
        var registry = server.Services.GetRequiredService<TagSourceRegistry>();
        // Source a yields one combination and then null; b yields one combination with two tags,
        // of which only the first is checked.
        registry.Register("a", new TagSource(new TagCombination(new[] { "x" }, ""), null));
        registry.Register("b", new TagSource(new TagCombination(new[] { "y", "z" }, "n")));

        var combinations = await server.Services.GetRequiredService<TagSourceReader>().GetTagCombinationsAsync(default).ToArrayAsync();

        // The null is skipped, leaving x from a and y from b, in that order.
        Assert.Equal(new[] { "x", "y" }, combinations.Select(c => c.Tags[0]));
    }

    private sealed class TagSource(params TagCombination[] combinations) : ITagSource
    {
        public IAsyncEnumerable<TagCombination> GetAsync(IGlobalAppSettingsSnapshot globalSettings, CancellationToken cancellationToken)
            => combinations.ToAsyncEnumerable();
    }

    [Fact]
    public void PluginEnvironmentIdEndsWithTheTenantUserId()
    {
        Assert.Equal("abcdef", PluginEnvironmentId.Create("abcdef", null));
        Assert.Equal("abcd12", PluginEnvironmentId.Create("abcdef", 12));
    }
}
