using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.TranslationServices;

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
        var administratorsCount = (await _setupAdministrationService.GetAdministratorsAsync(cancellationToken).ConfigureAwait(false)).Length;
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
        return new ConfigSummaryViewModel(translation.Mapper.GetValueOrDefault("setup.adminTitle"), administratorsCount.ToString(), string.Empty, (nm) => nm.NavigateTo(Urls.AddAdministrator("")), translation.Mapper.GetValueOrDefault("setup.addAdminTitle"), administratorsCount < 1);
    }
}
