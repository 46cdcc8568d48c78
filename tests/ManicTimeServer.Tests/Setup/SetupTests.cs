using System.Net;
using System.Net.Sockets;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Setup.Pages.Exit;
using Xunit;

namespace ManicTimeServer.Tests.Setup;

/// <summary>"ManicTimeServer setup" as Program builds it, on a fresh data folder and a free loopback port.</summary>
public sealed class SetupHost : IAsyncDisposable
{
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("mts-setup-").FullName;

    public string Url { get; }

    public WebApplication App { get; }

    public BunitContext Pages { get; } = new();

    public SetupHost()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        File.WriteAllText(Path.Combine(DataFolder, "Settings.json"), $"{{\"Global\":{{\"web.url\":\"{Url}\"}}}}");
        App = Program.Build(new[] { "setup", "--DataFolder=" + DataFolder });
        Pages.Services.AddFallbackServiceProvider(App.Services);
        Pages.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public async ValueTask DisposeAsync()
    {
        await Pages.DisposeAsync();
        await App.DisposeAsync();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}

public class SetupTests
{
    [Fact]
    public async Task SetupServesItsPagesToTheLocalConsole()
    {
        await using var setup = new SetupHost();
        await setup.App.StartAsync();

        using var client = new HttpClient { BaseAddress = new Uri(setup.Url) };
        var page = await client.GetStringAsync("/");

        Assert.Contains("_framework/blazor.web.js", page);
        Assert.Contains("function showPassword()", page);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/_framework/blazor.web.js")).StatusCode);
        await setup.App.StopAsync();
    }

    [Fact]
    public async Task ExitShowsHowToStartTheServerAndStopsTheSetup()
    {
        await using var setup = new SetupHost();
        var lifetime = setup.App.Services.GetRequiredService<IHostApplicationLifetime>();

        var exit = setup.Pages.Render<Exit>();

        exit.WaitForAssertion(() => Assert.Contains("Start ManicTime Server", exit.Markup));
        Assert.Contains(Path.Combine(Directory.GetCurrentDirectory(), "ManicTimeServer"), exit.Markup);
        exit.WaitForAssertion(() => Assert.True(lifetime.ApplicationStopping.IsCancellationRequested), TimeSpan.FromSeconds(10));
    }
}
