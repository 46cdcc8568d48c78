/*
 * Shows an error page at /error inside the settings layout, with the message and return path read
 * from the query string. English translations are loaded once during initialization. Until they
 * arrive, the title and button text render empty because the lookups are null-conditional.
 */
using System.Net;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Oblatix.ManicTime.Server.Setup.Pages.Error;

[Route("/error")]
public class Error : ComponentBase
{
    [Inject] public required NavigationManager NavigationManager { get; set; }
    [Inject] public required TranslationService TranslationService { get; set; }

    [Parameter] [SupplyParameterFromQuery(Name = "message")] public string? Message { get; set; }
    [Parameter] [SupplyParameterFromQuery(Name = "returnUrl")] public string? ReturnUrl { get; set; }

    public Translation? Translation = null;

    protected override async Task OnInitializedAsync()
    {
        // The language code is fixed to English; nothing from the request selects it.
        Translation = await TranslationService.GetTranslationWithoutInvoice("en");

        await base.OnInitializedAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddAttribute(1, "Title", Translation?.Mapper.GetValueOrDefault("error"));
        builder.AddAttribute(2, "HideAllButtons", true);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(4, "p");
            // A plain string goes through AddContent, so the message is shown as text and any
            // markup in it is encoded, not rendered.
            content.AddContent(5, Message);
            content.CloseElement();
        }));
        builder.AddAttribute(6, "AdditionalFooterButtons", (RenderFragment)(footer =>
        {
            footer.OpenElement(7, "a");
            // ReturnUrl arrives URL-encoded in the query and is decoded before being appended to
            // BaseUri, so a missing ReturnUrl yields the base URI alone.
            footer.AddAttribute(8, "href", NavigationManager.BaseUri + WebUtility.UrlDecode(ReturnUrl));
            footer.AddAttribute(9, "class", "btn btn-reports order-1");
            footer.AddContent(10, Translation?.Mapper.GetValueOrDefault("ok"));
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }
}
