/*
 * Renders the admin-only setup overview at the root route: one box per injected config summary
 * with its value, description and action button, plus an exit button. On initialization it
 * subscribes to loading-text updates, loads English translations and builds the view models. Each
 * button runs its summary's action on the thread pool and then rebuilds all view models. IsLoading
 * is raised around both steps to show the loading overlay and hide the exit button, and any
 * failure sends the user to the error page with the root as return path. Exiting asks for
 * confirmation while any summary is still marked required.
 */
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Reactive.Linq;

namespace Oblatix.ManicTime.Server.Setup.Pages.Index;

[Authorize(Roles = "Admin")]
[Route("/")]
public class Index : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as an attribute to every element so that this component's scoped CSS, whose selectors
    /// use this attribute, applies to markup built by hand here.
    /// </summary>
    private const string CssScope = "b-rwerh8bh50";

    [Inject] public required ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }
    [Inject] public required NavigationManager NavigationManager { get; set; }
    [Inject] public required TranslationService TranslationService { get; set; }
    [Inject] public required ILogger<Index> Logger { get; set; }
    [Inject] public required IConfigSummary[] ConfigSummaries { get; set; }
    [Inject] public required SettingsFileUpdater SettingsFileUpdater { get; set; }
    [Inject] public required IObservable<LoadingContextChanged> LogObservable { get; set; }
    [Inject] public required IJSRuntime JsRuntime { get; set; }

    /// <summary>
    /// Kept in the order of the injected ConfigSummaries. It stays empty until initialization
    /// finishes, so nothing is listed meanwhile.
    /// </summary>
    public ConfigSummaryViewModel[] ConfigSummaryViewModel = Array.Empty<ConfigSummaryViewModel>();
    public Translation? Translation = null;
    public bool IsLoading = false;
    /// <summary>
    /// Holds the last text pushed by LogObservable; it is shown only while IsLoading is true.
    /// </summary>
    public string? LoadingText = null;
    private IDisposable? _loadingTextSubscription;

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized setup database nothing is loaded: no subscription and no
        // translations. The page then renders an empty list and blank translated texts.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;
        // Renders the loading state before the awaits below, so the overlay appears while
        // summaries load.
        await InvokeAsync(StateHasChanged);

        try
        {
            // Subscribed before the slow work so progress text can show during loading; the
            // subscription is released in Dispose.
            _loadingTextSubscription = LogObservable.Subscribe(OnLoadingContextChanged);

            Translation = await TranslationService.GetTranslationWithoutInvoice("en");

            var summaries = new List<ConfigSummaryViewModel>();

            // Summaries are awaited one at a time, in injection order. If one fails, the loop
            // stops and the previous view models are kept.
            foreach (var configSummary in ConfigSummaries)
            {
                summaries.Add(await configSummary.GetViewModelAsync());
            }

            ConfigSummaryViewModel = summaries.ToArray();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            // Translation may still be null here if its own load threw, and it is passed to
            // ErrorMessageHelper as is. The error page will link back to the root route.
            NavigationManager.NavigateTo(Urls.Error(ErrorMessageHelper.GetMessage(ex, Translation), Urls.Index()));
        }
        finally
        {
            // Runs on success and failure alike, so the loading state is always cleared and the
            // page re-rendered, even right after navigating away.
            await base.OnInitializedAsync();
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task ExecuteActionAsync(Action<NavigationManager> action)
    {
        try
        {
            IsLoading = true;
            await InvokeAsync(StateHasChanged);

            // The action runs off the render thread and receives the NavigationManager, so it can
            // navigate by itself.
            await Task.Run(() => { action(NavigationManager); });

            // Every summary is rebuilt after any action, in the same order as during
            // initialization.
            var refreshedSummaries = new List<ConfigSummaryViewModel>();

            foreach (var configSummary in ConfigSummaries)
            {
                refreshedSummaries.Add(await configSummary.GetViewModelAsync());
            }

            ConfigSummaryViewModel = refreshedSummaries.ToArray();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            NavigationManager.NavigateTo(Urls.Error(ErrorMessageHelper.GetMessage(ex, Translation), Urls.Index()));
        }

        // No StateHasChanged here: the handler is an EventCallback bound to this component, which
        // re-renders it after the returned task completes, picking up IsLoading = false.
        IsLoading = false;
    }

    /// <summary>
    /// May be called on whatever thread the observable emits from, so the re-render is marshalled
    /// through InvokeAsync; the returned task is not awaited.
    /// </summary>
    public void OnLoadingContextChanged(LoadingContextChanged loadingContextChanged)
    {
        LoadingText = loadingContextChanged.LoadingText;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Ends the loading-text subscription, which is null when initialization returned early.
    /// </summary>
    public void Dispose() => _loadingTextSubscription?.Dispose();

    public async Task OnExit()
    {
        // Example: with two required summaries titled "Database" and "Port", the prompt is the
        // not-all-fields text, then Database and Port on their own lines, then the are-you-sure
        // text.
        if (ConfigSummaryViewModel.Any(a => a.IsRequired))
        {
            var missingSettings =
                string.Join("\n", ConfigSummaryViewModel.Where(a => a.IsRequired).Select(a => a.Title));

            string question = Translation?.Mapper.GetValueOrDefault("setup.notAllFieldsConfigured")
                              + '\n'
                              + missingSettings
                              + '\n'
                              + Translation?.Mapper.GetValueOrDefault("setup.areYouSureYouWantToExit");

            // Uses the browser's window.confirm; the exit page opens only when the user confirms,
            // otherwise the page stays as it is.
            var result = await JsRuntime.InvokeAsync<bool>("confirm", question);

            if (result)
            {
                NavigationManager.NavigateTo(Urls.Exit());
            }

            return;
        }

        NavigationManager.NavigateTo(Urls.Exit());
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container main-container");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "loading-container");
        builder.AddAttribute(5, "style", OperatingSystem.IsWindows() ? "min-height: 1000px;" : "min-height: 650px");
        builder.AddAttribute(6, CssScope);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", IsLoading ? "is-loading" : "");
        builder.AddAttribute(9, CssScope);
        // The overlay text appears only when a message has arrived and loading is in progress. The
        // surrounding div gets the is-loading class whenever IsLoading is true.
        if (LoadingText != null && IsLoading)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "d-flex justify-content-between load");
            builder.AddAttribute(12, CssScope);
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "loading-text mt-3");
            builder.AddAttribute(15, CssScope);
            builder.AddContent(16, LoadingText);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "d-flex header-box pt-2");
        builder.AddAttribute(20, CssScope);
        builder.OpenElement(21, "h1");
        builder.AddAttribute(22, CssScope);
        builder.AddContent(23, Translation?.Mapper.GetValueOrDefault("setup.title"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "info-box");
        builder.AddAttribute(27, CssScope);

        // Every setting reuses the same sequence numbers, which Blazor's diff matches up frame by
        // frame across iterations.
        foreach (var setting in ConfigSummaryViewModel)
        {
            builder.OpenElement(28, "div");
            // Required settings get the warning style, the same ones OnExit lists in its prompt.
            builder.AddAttribute(29, "class", (setting.IsRequired ? "setting-box alert alert-warning" : "setting-box") + " px-2 mx-4");
            builder.AddAttribute(30, CssScope);

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "setting-title");
            builder.AddAttribute(33, CssScope);
            builder.OpenElement(34, "b");
            builder.AddAttribute(35, CssScope);
            builder.AddContent(36, setting.Title);
            builder.AddContent(37, ":");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "setting-content");
            builder.AddAttribute(41, CssScope);
            builder.OpenElement(42, "b");
            builder.AddAttribute(43, CssScope);
            builder.AddContent(44, setting.Value);
            builder.CloseElement();
            builder.OpenElement(46, "p");
            builder.AddAttribute(47, CssScope);
            // The description is cast to MarkupString and rendered as HTML, unlike Title and
            // Value, which are encoded as text.
            builder.AddContent(48, (MarkupString)setting.Description);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "setting-link");
            builder.AddAttribute(52, CssScope);
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "class", "btn btn-reports");
            builder.AddAttribute(55, "style", "min-width: 177px;");
            // Each loop iteration has its own setting variable, so each button runs the action of
            // its own summary.
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExecuteActionAsync(setting.Action)));
            builder.AddAttribute(57, CssScope);
            builder.AddContent(58, setting.ButtonText);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.AddMarkupContent(59, "<br " + CssScope + ">");

        // The exit button is left out while loading, so exiting is not offered while view models
        // are being built.
        if (!IsLoading)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "d-flex justify-content-end");
            builder.AddAttribute(62, "style", "padding-right: 2.5rem;");
            builder.AddAttribute(63, CssScope);
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "class", "btn btn-reports");
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnExit));
            builder.AddAttribute(67, CssScope);
            builder.AddContent(68, Translation?.Mapper.GetValueOrDefault("setup.exit"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
