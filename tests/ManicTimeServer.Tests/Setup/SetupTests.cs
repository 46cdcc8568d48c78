/*
 * Tests the program's setup mode. SetupHost builds the app with the "setup" argument on a new
 * temporary data folder, with a Settings.json that points web.url at a free loopback port. Its
 * bUnit context falls back to the app's own services, so rendered pages and the test share one
 * user database and one application lifetime. One test starts the app and fetches pages over real
 * HTTP. The others render pages directly without starting the host and drive them through the DOM
 * and the JS interop stub.
 */
using System.Net;
using System.Net.Sockets;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Server;
using SetupIndex = Oblatix.ManicTime.Server.Setup.Pages.Index.Index;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.ManicTime.Server.Setup.Pages.Exit;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests.Setup;

/// <summary>"ManicTimeServer setup" as Program builds it, on a fresh data folder and a free loopback port.</summary>
public sealed class SetupHost : IAsyncDisposable
{
    /// <summary>
    /// Created on construction and deleted in DisposeAsync.
    /// </summary>
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("mts-setup-").FullName;

    public string Url { get; }

    public WebApplication App { get; }

    public BunitContext Pages { get; } = new();

    /// <summary>
    /// Build only constructs the app, so each test either starts it for HTTP or renders pages
    /// against its services without listening.
    /// </summary>
    public SetupHost()
    {
        // Port 0 makes the OS pick a free port. The listener is stopped right away so the setup
        // app can bind that same port when started.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        File.WriteAllText(Path.Combine(DataFolder, "Settings.json"), $"{{\"Global\":{{\"web.url\":\"{Url}\"}}}}");
        App = Program.Build(new[] { "setup", "--DataFolder=" + DataFolder });
        // Services that bUnit does not register itself are resolved from the app, so pages act on
        // the same stores and lifetime the test inspects.
        Pages.Services.AddFallbackServiceProvider(App.Services);
        // In loose mode, JS calls without a planned result return the default value instead of
        // failing, so an unplanned confirm answers false.
        Pages.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    /// <summary>
    /// Pages go first because they resolve services from App, then the app, then the folder. An
    /// IOException on delete is ignored so leftover files do not fail the test.
    /// </summary>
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

        // The root page must reference the Blazor script and carry the inline showPassword
        // function, and the framework must actually serve that script.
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

        // Rendering the Exit page is enough to start the shutdown; no click is made.
        var exit = setup.Pages.Render<Exit>();

        exit.WaitForAssertion(() => Assert.Contains("Start ManicTime Server", exit.Markup));
        // The instructions name the ManicTimeServer executable in the current directory.
        Assert.Contains(Path.Combine(Directory.GetCurrentDirectory(), "ManicTimeServer"), exit.Markup);
        // Task.Delay(-1, token) finishes only when ApplicationStopping is signalled. ContinueWith
        // absorbs the cancellation, and WaitAsync fails the test if the stop has not come within
        // ten seconds.
        await Task.Delay(-1, lifetime.ApplicationStopping).ContinueWith(_ => { }).WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Waits until the form's button is rendered, sets all three fields in one dispatcher call,
    /// then clicks in a second call so the change handlers have applied before submitting.
    /// </summary>
    private static async Task AddAsync(IRenderedComponent<AddAdministrator> page, string email, string password, string confirmPassword)
    {
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("button"), b => b.TextContent == "Add administrator"));
        await page.InvokeAsync(() =>
        {
            page.Find("#email").Change(email);
            page.Find("#pass").Change(password);
            page.Find("#confirmPass").Change(confirmPassword);
        });
        await page.InvokeAsync(() => page.FindAll("button").Single(b => b.TextContent == "Add administrator").ClickAsync(new MouseEventArgs()));
    }

    [Fact]
    public async Task AddAdministratorValidatesTheFormAndAddsTheAdministrator()
    {
        await using var setup = new SetupHost();
        var overview = setup.Pages.Render<SetupIndex>();
        // A fresh data folder has no administrators, so the overview box carries a warning and the
        // count reads 0.
        overview.WaitForAssertion(() => Assert.Contains("alert-warning", overview.Find(".setting-box").ClassName));
        Assert.Equal("0", overview.Find(".setting-content b").TextContent);
        // Exit first asks confirm with a message about administrators. Loose interop answers
        // false, so the page never navigates to exit.
        await overview.InvokeAsync(() => overview.FindAll("button").Single(b => b.TextContent == "Exit").ClickAsync(new MouseEventArgs()));
        Assert.Contains("Administrators", (string)setup.Pages.JSInterop.VerifyInvoke("confirm").Arguments[0]);
        Assert.DoesNotContain("exit", setup.Pages.Services.GetRequiredService<NavigationManager>().Uri);
        var page = setup.Pages.Render<AddAdministrator>();

        // Empty input marks the email field red, mismatched passwords show a message, and only the
        // third, valid call adds the user, whose email then appears in the textarea.
        await AddAsync(page, "", "", "");
        page.WaitForAssertion(() => Assert.Contains("red", page.Find("#email").GetAttribute("style")));
        await AddAsync(page, "admin@example.com", "secret", "other");
        page.WaitForAssertion(() => Assert.Contains("Passwords must match.", page.Markup));
        await AddAsync(page, "admin@example.com", "secret", "secret");
        page.WaitForAssertion(() => Assert.Equal("admin@example.com", page.Find("textarea").TextContent));

        // A new render reads the database again: count 1 and no warning.
        overview = setup.Pages.Render<SetupIndex>();
        overview.WaitForAssertion(() => Assert.Equal("1", overview.Find(".setting-content b").TextContent));
        Assert.DoesNotContain("alert-warning", overview.Find(".setting-box").ClassName);
    }

    [Fact]
    public async Task AnAdministratorAddedOverTheSeatLimitIsArchivedAfterConfirmation()
    {
        await using var setup = new SetupHost();
        // Every confirm call answers true, both for calls matching the handler and through the
        // default result.
        var confirm = setup.Pages.JSInterop.Setup<bool>("confirm", _ => true);
        confirm.SetResult(true);
        var page = setup.Pages.Render<AddAdministrator>();
        // The second administrator goes over the seat limit, so confirm is asked exactly once and
        // that user is saved archived.
        foreach (var email in new[] { "first@example.com", "second@example.com" })
        {
            await AddAsync(page, email, "secret", "secret");
            page.WaitForAssertion(() => Assert.Contains(email, page.Find("textarea").TextContent));
        }

        var users = await setup.App.Services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None);
        Assert.Single(confirm.Invocations);
        // Ordered by UserId, the first administrator stays active and the second is archived.
        Assert.Equal(new[] { false, true }, users.OrderBy(u => u.UserId).Select(u => u.Archived));
    }
}
