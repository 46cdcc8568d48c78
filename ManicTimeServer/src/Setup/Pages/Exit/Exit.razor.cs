/*
 * Ends a setup session at /exit. After the page first renders with instructions for starting the
 * server, it stops the setup host and its startup services. On Windows it then starts the
 * installed Windows service once the host has stopped. Initialization gathers the translation, the
 * configured server URL and whether a Windows service is installed, and the rendered text depends
 * on the operating system and that check. A private flag passed from OnInitializedAsync to
 * OnAfterRender makes the shutdown begin only after initialization has finished, and only once.
 */
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Hosting;
using Microsoft.JSInterop;

namespace Oblatix.ManicTime.Server.Setup.Pages.Exit;

[Route("/exit")]
[Layout(typeof(ExitLayout))]
public class Exit : ComponentBase
{
    /// <summary>
    /// Filled from the settings snapshot during initialization; used as both link target and link
    /// text in the service instructions.
    /// </summary>
    public string ServerUrl = "";
    public Translation? Translation = null;
    public bool IsInstalledAsService = false;
    /// <summary>
    /// Set when initialization completes and cleared by the first OnAfterRender that sees it, so
    /// the shutdown task is queued a single time.
    /// </summary>
    bool _initFinished = false;

    [Inject] public required IHostApplicationLifetime ApplicationLifetime { get; set; }
    [Inject] public required ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }
    [Inject] public required TranslationService TranslationService { get; set; }
    [Inject] public required StartupServiceController StartupServiceController { get; set; }
    [Inject] public required SettingsFileUpdater SettingsFileUpdater { get; set; }
    [Inject] public required IJSRuntime JsRuntime { get; set; }
    [Inject] public required ILogger<Exit> Logger { get; set; }

    protected override async Task OnInitializedAsync()
    {
        await Task.Run(async () =>
        {
            // Translations are only loaded when the setup database is initialized; otherwise
            // Translation stays null and every translated text renders empty.
            if (SetupDatabaseServiceProvider.IsInitialized)
            {
                Translation = await TranslationService.GetTranslationWithoutInvoice("en");
            }

            ServerUrl = new WebHostConfiguration(SettingsFileUpdater.GetSnapshot()).Url;

            // The short-circuit keeps WindowsServiceHelper from being called on other operating
            // systems.
            IsInstalledAsService = OperatingSystem.IsWindows() && WindowsServiceHelper.IsInstalled();

            if (IsInstalledAsService)
            {
                // The browser-side "load3Seconds" function is called only in the service case.
                await JsRuntime.InvokeVoidAsync("load3Seconds");
            }
        });

        _initFinished = true;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // OnAfterRender runs after every render. The flag limits shutdown to the first render
        // after initialization, and clearing it before queueing the work keeps later renders from
        // starting a second shutdown.
        if (_initFinished)
        {
            _initFinished = false;
            // Fire-and-forget: the render returns at once while the shutdown continues in the
            // background.
            Oblatix.ManicTime.Shared.TaskExtensions.Forget(Task.Run(async () =>
            {
                try
                {
                    // StopApplication is requested only if the host is not already stopping; the
                    // service stop below runs either way.
                    if (!ApplicationLifetime.ApplicationStopping.IsCancellationRequested)
                    {
                        Logger.LogInformation("Stopping application");
                        ApplicationLifetime.StopApplication();
                    }

                    try
                    {
                        // Waits at most one minute for the startup services to stop. A failure
                        // here is logged and does not keep the restart callback below from being
                        // registered.
                        await StartupServiceController.StopAllServicesAsync(TimeSpan.FromMinutes(1));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Error stopping all services");
                    }

                    // Runs once the host has fully stopped, or immediately if it already has, as
                    // CancellationToken.Register does for a cancelled token. It starts the Windows
                    // service only when it is installed and not already running.
                    ApplicationLifetime.ApplicationStopped.Register(() =>
                    {
                        if (OperatingSystem.IsWindows()
                            && WindowsServiceHelper.IsInstalled()
                            && !WindowsServiceHelper.IsRunning())
                        {
                            Logger.LogInformation("Starting ManicTime Server");
                            WindowsServiceHelper.Start();
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Catches any other failure in the background task, since nothing awaits the
                    // forgotten task.
                    Logger.LogError(ex, "Error on after render Exit");
                }
            }));
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor's reconnect handling uses an element with this id for its dialog if one exists,
        // so this empty element stands in for the default reconnect overlay.
        builder.AddMarkupContent(0, "<div id=\"components-reconnect-modal\"></div>\r\n");
        builder.OpenComponent<SettingsLayout>(1);
        builder.AddAttribute(2, "Title", Translation?.Mapper.GetValueOrDefault("setup.setupStoppedTitle"));
        builder.AddAttribute(3, "HideAllButtons", true);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildExitInstructions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Picks one instruction set. Windows with an installed service gets translated text and a link
    /// to ServerUrl, Windows without a service gets the commands to run the executable, and Linux
    /// or macOS get the executable path. On any other OS nothing is rendered.
    /// </summary>
    private void BuildExitInstructions(RenderTreeBuilder content)
    {
        if (OperatingSystem.IsWindows())
        {
            if (IsInstalledAsService)
            {
                content.OpenElement(5, "div");
                content.AddAttribute(6, "class", "d-flex");
                content.OpenElement(7, "p");
                // The translated text is cast to MarkupString so its HTML is rendered; a missing
                // translation becomes an empty string.
                content.AddContent(8, (MarkupString)(Translation?.Mapper.GetValueOrDefault("setup.exitWindowsService") ?? ""));
                content.CloseElement();
                content.OpenElement(10, "a");
                content.AddAttribute(11, "class", "ms-2");
                content.AddAttribute(12, "href", ServerUrl);
                content.AddContent(13, ServerUrl);
                content.CloseElement();
                content.CloseElement();
                return;
            }

            content.OpenElement(14, "p");
            content.AddContent(15, (MarkupString)(Translation?.Mapper.GetValueOrDefault("setup.exitWindowsNotService") ?? ""));
            content.CloseElement();
            content.OpenElement(17, "code");
            // Paths are resolved against the current working directory, not the executable's
            // location.
            content.AddContent(18, SetupDirectoryService.CombinePathWithCurrentDirectory("ManicTimeServer.exe"));
            // Renders as the executable path followed by " start", e.g.
            // C:\Server\ManicTimeServer.exe start when the working directory is C:\Server.
            content.AddContent(19, " start");
            content.CloseElement();
            content.AddMarkupContent(20, "<br><br><br>");
            content.OpenElement(21, "p");
            content.AddContent(22, Translation?.Mapper.GetValueOrDefault("setup.runFromCmdWindowsInstructions"));
            content.CloseElement();
            content.OpenElement(24, "code");
            content.AddContent(25, SetupDirectoryService.CombinePathWithCurrentDirectory("ManicTimeServer.exe"));
            content.CloseElement();
            return;
        }

        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            content.OpenElement(26, "p");
            content.AddContent(27, (MarkupString)(Translation?.Mapper.GetValueOrDefault("setup.exitLinux") ?? ""));
            content.CloseElement();
            content.AddMarkupContent(28, "<br>");
            content.OpenElement(29, "p");
            content.AddContent(30, Translation?.Mapper.GetValueOrDefault("setup.runFromCmdLinuxInstructions"));
            content.CloseElement();
            content.AddMarkupContent(31, "<br>");
            content.OpenElement(32, "code");
            content.AddContent(33, SetupDirectoryService.CombinePathWithCurrentDirectory("ManicTimeServer"));
            content.CloseElement();
        }
    }
}
