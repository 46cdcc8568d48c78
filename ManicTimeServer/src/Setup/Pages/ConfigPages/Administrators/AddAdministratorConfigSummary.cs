/*
 * Builds the administrators entry of the setup summary. It counts the administrator names returned
 * by SetupAdministrationService, looks up English labels, and returns a view model whose action
 * navigates to the add-administrator page. The final argument is true only when no administrator
 * is listed.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.TranslationServices;
using Microsoft.AspNetCore.Components;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Administrators;

public class AddAdministratorConfigSummary : IConfigSummary
{
    private readonly TranslationService _translationService;
    private readonly SetupAdministrationService _setupAdministrationService;

    public AddAdministratorConfigSummary(TranslationService translationService, SetupAdministrationService setupAdministrationService)
    {
        _translationService = translationService;
        _setupAdministrationService = setupAdministrationService;
    }
    
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var admins = await _setupAdministrationService
            .GetAdministratorsAsync(cancellationToken).ConfigureAwait(false);
        
        // This counts only the names the service keeps for the active authentication type, so
        // administrators of the other user type are not counted.
        var adminsCount = admins.Length;
        
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
        
        return new(translation.Mapper.GetValueOrDefault("setup.adminTitle"), adminsCount.ToString(),
            string.Empty,
            (x) => x.NavigateTo(Urls.AddAdministrator()),
            translation.Mapper.GetValueOrDefault("setup.addAdminTitle"),
            adminsCount < 1);
    }
}
