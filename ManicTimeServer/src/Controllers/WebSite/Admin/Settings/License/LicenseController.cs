/*
 * Admin endpoints under ui-api/license that read the current license, validate a candidate name
 * and key, and store a new license or switch back to trial. Get and Check answer with null or
 * LicenseCheckResult.Null when the token lacks EditSettings instead of failing. Post does nothing
 * when the token is authorized for ModifyNotAllowed and otherwise asserts EditSettings. Get reads
 * through the license provider, Check through the data provider, and Post hands the chosen key to
 * the writer.
 */
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly LicenseDataProvider _licenseDataProvider;
    private readonly LicenseProvider _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// The three license services are resolved from the container once, when the controller is
    /// built, and must be registered or construction throws.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseProvider>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel Get()
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings) == false)
        {
            return null;
        }

        var licenseStatus = _licenseReader.ResolveLicense();
        if (licenseStatus == null)
        {
            return null;
        }

        // A key of kind None is reported as a trial, so only the seat limit is filled in and name,
        // key and expiry stay null.
        if (licenseStatus.Key.Kind == LicenseKind.None)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = licenseStatus.Terms.SeatLimit
            };
        }

        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = licenseStatus.Key.Product,
            LicenseKey = licenseStatus.Key.Edition,
            FreeUpgradeExpirationDate = licenseStatus.Terms.ExpiryDate?.ToDateTime(default),
            Quantity = licenseStatus.Terms.SeatLimit
        };
    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public LicenseCheckResult Check(string licenseName, string licenseKey)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings) == false)
        {
            return LicenseCheckResult.Null;
        }

        // Both inputs are trimmed first, so surrounding spaces pasted with a key do not matter;
        // null inputs stay null.
        var license = _licenseDataProvider.CheckStatus(licenseName?.Trim(), licenseKey?.Trim());

        // A null status maps to InvalidLicenseKey and a status with IsEnabled true maps to
        // Expired. Any other status yields no error plus its expiry date and seat limit.
        return license switch
        {
            null => LicenseCheckResult.InvalidLicenseKey,
            { IsEnabled: true } => LicenseCheckResult.Expired,
            _ => new LicenseCheckResult(
                errorMessage: null,
                freeUpgradeExpirationDate: license.ExpiryDate?.ToDateTime(default),
                quantity: license.SeatLimit)
        };
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed) == false)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            LicenseKey licenseSource;
            // Only "license" and "trial" lead to a write; any other value, including null, returns
            // without changing the stored license.
            switch (viewModel.LicenseType)
            {
                case "license":
                    licenseSource = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                case "trial":
                    // Choosing trial stores the empty key, which Get then reports as a trial.
                    licenseSource = LicenseKey.Empty;
                    break;
                default:
                    return;
            }

            await _licenseWriter.WriteLicenseStatusSourceAsync(licenseSource, cancellationToken).ConfigureAwait(false);
        }
    }
}
