using System.Net;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

namespace ManicTimeServer.Tests.Plugins;

public class PluginInfrastructureTests : IDisposable
{
    private readonly string _pluginFolder = Path.Combine(Program.PluginsFolder, "Test.StaticPlugin");

    public PluginInfrastructureTests()
    {
        Directory.CreateDirectory(Path.Combine(_pluginFolder, "wwwroot"));
        File.WriteAllText(Path.Combine(_pluginFolder, PluginManager.SpecFileName), "{ \"Id\": \"teststatic\" }");
        File.WriteAllText(Path.Combine(_pluginFolder, "wwwroot", "index.html"), "<html><head><base href=\"/\"></head></html>");
        File.WriteAllText(Path.Combine(_pluginFolder, "wwwroot", "app.js"), "console.log(1);");
    }

    public void Dispose() => Directory.Delete(_pluginFolder, true);

    [Fact]
    public async Task PluginFilesAreServedAndOtherPathsGetIndexWithBaseHref()
    {
        using var server = new TestServerFactory();
        var client = server.CreateClient();

        Assert.Equal("console.log(1);", await client.GetStringAsync("/teststatic/app.js"));
        Assert.Contains("<base href=\"/teststatic/\">", await client.GetStringAsync("/teststatic/some/route"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/otherplugin/app.js")).StatusCode);
    }

    [Fact]
    public void PluginEnvironmentIdEndsWithTheTenantUserId()
    {
        Assert.Equal("abcdef", PluginEnvironmentId.Create("abcdef", null));
        Assert.Equal("abcd12", PluginEnvironmentId.Create("abcdef", 12));
    }
}
