/*
 * Wraps a setup page's content in a titled panel with wizard-style footer buttons and a loading
 * overlay. The host supplies the content, display flags and an OnOk callback as parameters.
 * IsLoading and CancellationTokenSource support two-way binding, and their setters raise the
 * matching Changed callbacks. On initialization the component subscribes to loading-context
 * events, whose text it shows in the overlay, and loads English button captions from the
 * translation service. An Enter keyup anywhere inside the container runs OnOk unless something
 * blocks it, and disposal ends the subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Setup.Pages.Layouts
{
    public class SettingsLayout : ComponentBase, IDisposable
    {
        /// <summary>
        /// Added as a valueless attribute to every element rendered here, including inside the raw
        /// br markup, so that CSS rules scoped to this component match those elements.
        /// </summary>
        private const string ScopeAttribute = "b-whmdahiuq6";

        private CancellationTokenSource? _cancellationTokenSource;
        private bool _isLoading;
        private IDisposable? _loadingTextSubscription;
        public Translation? Translation;
        public string? LoadingText;

        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        [Parameter]
        public RenderFragment? AdditionalFooterButtons { get; set; }

        /// <summary>
        /// The setter compares by reference and returns early on the same instance, so re-rendering
        /// the parent with an unchanged source does not raise CancellationTokenSourceChanged again.
        /// </summary>
        [Parameter]
        public CancellationTokenSource? CancellationTokenSource
        {
            get => _cancellationTokenSource;
            set
            {
                if (_cancellationTokenSource == value)
                {
                    return;
                }

                _cancellationTokenSource = value;
                CancellationTokenSourceChanged.InvokeAsync(value);
            }
        }

        [Parameter]
        public EventCallback<CancellationTokenSource?> CancellationTokenSourceChanged { get; set; }

        [Parameter]
        public string Title { get; set; } = null!;

        [Parameter]
        public bool ShowOkCancelButtons { get; set; } = true;

        [Parameter]
        public bool ShowNextButton { get; set; } = true;

        [Parameter]
        public bool ShowFinishButton { get; set; } = false;

        [Parameter]
        public bool HideBackButton { get; set; } = false;

        [Parameter]
        public bool HideAllButtons { get; set; } = false;

        [Parameter]
        public bool OffsetAdditionalButtons { get; set; } = false;

        [Parameter]
        public bool AllowOnEnter { get; set; } = true;

        /// <summary>
        /// As with CancellationTokenSource, IsLoadingChanged fires only when the value actually
        /// flips, not on every parameter set from the parent.
        /// </summary>
        [Parameter]
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value)
                {
                    return;
                }

                _isLoading = value;
                IsLoadingChanged.InvokeAsync(value);
            }
        }

        [Parameter]
        public EventCallback<bool> IsLoadingChanged { get; set; }

        /// <summary>
        /// Appended to NavigationManager.BaseUri, which ends with a slash, so it is given as a path
        /// relative to the app base; both the Cancel and Back links use it.
        /// </summary>
        [Parameter] public string BackUrl { get; set; } = null!;

        /// <summary>
        /// Runs for the OK, Next and Finish buttons and for Enter; when it is null, none of those
        /// buttons render and Enter does nothing.
        /// </summary>
        [Parameter]
        public Func<Task> OnOk { get; set; } = null!;

        [Inject]
        public NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        public TranslationService TranslationService { get; set; } = null!;

        [Inject]
        public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

        [Inject]
        public IObservable<LoadingContextChanged> LogObservable { get; set; } = null!;

        protected override async Task OnInitializedAsync()
        {
            // Subscribing before awaiting the translation means loading text pushed during that
            // wait is already captured; until Translation is set, captions render empty through
            // the null-conditional lookups.
            _loadingTextSubscription = LogObservable.Subscribe(OnLoadingContextChanged);
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            await base.OnInitializedAsync();
        }

        private async Task OnEnter(KeyboardEventArgs args)
        {
            // Keyup events from any input inside the container bubble here. The code is lowercased
            // and compared exactly, so "Enter" passes, while "NumpadEnter" becomes "numpadenter"
            // and is ignored.
            if (args.Code?.ToLowerInvariant() != "enter")
                return;

            if (!AllowOnEnter)
                return;

            // Ignores Enter while the loading overlay is shown, so the callback is not run again
            // during a load.
            if (IsLoading)
                return;

            if (OnOk != null)
                await OnOk();
        }

        public void OnLoadingContextChanged(LoadingContextChanged loadingContextChanged)
        {
            // A null LoadingText removes the text paragraph from the overlay, and the Cancel
            // button then gets a top margin instead.
            LoadingText = loadingContextChanged.LoadingText;
            // The observable may call from outside the renderer's context, so the re-render is
            // dispatched through InvokeAsync rather than by calling StateHasChanged directly.
            InvokeAsync(StateHasChanged);
        }

        public void Dispose() => _loadingTextSubscription?.Dispose();

        /// <summary>
        /// Sequence numbers are fixed per call site so that the renderer's diff can match frames
        /// between renders; any new element needs its own unique constant numbers rather than
        /// reused or computed ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container content-container p-0");
            builder.AddAttribute(2, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEnter));
            builder.AddAttribute(3, ScopeAttribute);

            // This container stays open until the end and also wraps the title and info box, so
            // the overlay sits inside the same element as the page content.
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "loading-container");
            builder.AddAttribute(6, "id", "loadingContainer");
            builder.AddAttribute(7, ScopeAttribute);

            if (IsLoading)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "is-loading");
                builder.AddAttribute(10, ScopeAttribute);
                // The inner row renders only when there is text or a cancel source; with neither,
                // the overlay is an empty is-loading div.
                if (LoadingText != null || CancellationTokenSource != null)
                {
                    builder.OpenElement(11, "div");
                    builder.AddAttribute(12, "class", "d-flex justify-content-between load");
                    builder.AddAttribute(13, ScopeAttribute);
                    if (LoadingText != null)
                    {
                        builder.OpenElement(14, "p");
                        builder.AddAttribute(15, "class", "loading-text mt-3 mb-0");
                        builder.AddAttribute(16, ScopeAttribute);
                        builder.AddContent(17, LoadingText);
                        builder.CloseElement();
                    }
                    if (CancellationTokenSource != null)
                    {
                        builder.OpenElement(18, "button");
                        builder.AddAttribute(19, "class", "btn btn-reports mb-2");
                        // The click calls Cancel on the source bound at render time; the layout
                        // does not clear or replace the source afterwards.
                        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancellationTokenSource.Cancel));
                        // Example: with LoadingText null and a source set, a lone Cancel button is
                        // pushed down 105px; with text present, no extra margin is applied.
                        builder.AddAttribute(21, "style", string.IsNullOrEmpty(LoadingText) ? "margin-top: 105px;" : "");
                        builder.AddAttribute(22, ScopeAttribute);
                        // A missing key, or a Translation that has not loaded yet, yields null
                        // content, so the button renders with no caption.
                        builder.AddContent(23, Translation?.Mapper.GetValueOrDefault("cancel"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "setup-title pb-1");
            builder.AddAttribute(26, ScopeAttribute);
            builder.OpenElement(27, "h1");
            builder.AddAttribute(28, ScopeAttribute);
            builder.AddContent(29, Title);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n        ");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "info-box");
            builder.AddAttribute(33, ScopeAttribute);
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "mx-4 my-3");
            builder.AddAttribute(36, ScopeAttribute);
            builder.AddContent(37, ChildContent);
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n            <br " + ScopeAttribute + ">\r\n            ");

            builder.OpenElement(39, "div");
            // When offset, the additional buttons are spread to the left edge; otherwise both
            // button groups are packed to the right.
            builder.AddAttribute(40, "class", OffsetAdditionalButtons ? "d-flex justify-content-between" : "d-flex justify-content-end");
            builder.AddAttribute(41, ScopeAttribute);
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "ms-4");
            // With every built-in button hidden, the container for the additional buttons takes
            // the full row width.
            builder.AddAttribute(44, "style", HideAllButtons ? "width: 100%;" : "");
            builder.AddAttribute(45, ScopeAttribute);
            builder.AddContent(46, AdditionalFooterButtons);
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n                ");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "me-4 mb-3 d-flex");
            builder.AddAttribute(50, ScopeAttribute);
            if (!HideAllButtons)
            {
                // OK/Cancel mode takes precedence. When ShowOkCancelButtons is true but OnOk is
                // null, control falls through to the wizard branch, where Next and Finish also
                // need OnOk, so only Back can appear.
                if (ShowOkCancelButtons && OnOk != null)
                {
                    builder.OpenElement(51, "button");
                    builder.AddAttribute(52, "class", "btn btn-reports order-1");
                    builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                    builder.AddAttribute(54, ScopeAttribute);
                    builder.AddContent(55, Translation?.Mapper.GetValueOrDefault("ok"));
                    builder.CloseElement();
                    // The Cancel link appears only once the setup database provider reports it is
                    // initialized; before that, only OK shows.
                    if (SetupDatabaseServiceProvider.IsInitialized)
                    {
                        builder.OpenElement(56, "a");
                        builder.AddAttribute(57, "class", "btn btn-reports mx-2 order-2");
                        builder.AddAttribute(58, "href", NavigationManager.BaseUri + BackUrl);
                        builder.AddAttribute(59, ScopeAttribute);
                        builder.AddContent(60, Translation?.Mapper.GetValueOrDefault("cancel"));
                        builder.CloseElement();
                    }
                }
                else
                {
                    // Finish wins over Next when both flags are set. Both use order-4, so flex
                    // ordering places them after Back (order-3) even though Back is emitted later
                    // in the markup.
                    if (ShowFinishButton && OnOk != null)
                    {
                        builder.OpenElement(61, "button");
                        builder.AddAttribute(62, "class", "btn btn-reports order-4");
                        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                        builder.AddAttribute(64, ScopeAttribute);
                        builder.AddContent(65, Translation?.Mapper.GetValueOrDefault("finish"));
                        builder.CloseElement();
                    }
                    else if (ShowNextButton && OnOk != null)
                    {
                        builder.OpenElement(66, "button");
                        builder.AddAttribute(67, "class", "btn btn-reports order-4");
                        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                        builder.AddAttribute(69, ScopeAttribute);
                        builder.AddContent(70, Translation?.Mapper.GetValueOrDefault("next"));
                        builder.CloseElement();
                    }
                    if (!HideBackButton)
                    {
                        // This condition is true exactly when a Finish or Next button was rendered
                        // above; mx-2 then spaces Back from it, and otherwise ms-2 leaves only a
                        // left margin. Example: ShowNextButton true with OnOk null gives ms-2.
                        var backClass = (ShowNextButton || ShowFinishButton) && OnOk != null
                            ? "btn btn-reports mx-2 order-3"
                            : "btn btn-reports ms-2 order-3";
                        builder.OpenElement(71, "a");
                        builder.AddAttribute(72, "class", backClass);
                        builder.AddAttribute(73, "href", NavigationManager.BaseUri + BackUrl);
                        builder.AddAttribute(74, ScopeAttribute);
                        builder.AddContent(75, Translation?.Mapper.GetValueOrDefault("back"));
                        builder.CloseElement();
                    }
                }
            }
            // These close, in order, the button group, the footer row, the info box, the loading
            // container and the outer container opened at the start.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
