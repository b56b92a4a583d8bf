/*
 * Serves the admin license settings under ui-api/license: it reads the stored license for display,
 * checks a name and key pair, and saves either a license or a trial. Each action asks the
 * authorizer about EditSettings first. Reads go through LicenseReader, checks through
 * ILicenseResolver, and saves through LicenseWriter.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly ILicenseResolver _licenseDataProvider;
    private readonly LicenseReader _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizer _authorizer;

    public LicenseController(IServiceProvider serviceProvider, IAuthorizer authorizer)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<ILicenseResolver>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizer = authorizer;
    }

    [Authorize]
    [HttpGet]
    public async Task<LicenseViewModel> Get(CancellationToken cancellationToken)
    {
        if (!await _authorizer.IsAuthorizedAsync(Operation.EditSettings, cancellationToken))
            return null;

        var licenseInfo = _licenseReader.ReadLicense();
        if (licenseInfo == null)
            return null;

        // A scope kind equal to its default value is shown as a trial, so only the screenshot
        // limit is filled in as the quantity.
        if (licenseInfo.Scope.Kind == default)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = licenseInfo.Screenshots.Limit,
            };
        }

        // Converting the start date at TimeOnly.MinValue gives midnight of that day, and a null
        // start date stays null.
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = licenseInfo.Scope.Primary,
            LicenseKey = licenseInfo.Scope.Secondary,
            FreeUpgradeExpirationDate = licenseInfo.Screenshots.StartDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = licenseInfo.Screenshots.Limit,
        };
    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public async Task<LicenseCheckResult> Check(string licenseName, string licenseKey, CancellationToken cancellationToken)
    {
        if (!await _authorizer.IsAuthorizedAsync(Operation.EditSettings, cancellationToken))
            return LicenseCheckResult.Null;

        // Name and key are trimmed first, so stray whitespace from the form does not make a valid
        // pair fail, and null inputs pass through as null.
        var licenseInfo = _licenseDataProvider.Resolve(licenseName?.Trim(), licenseKey?.Trim());
        if (licenseInfo == null)
            return LicenseCheckResult.InvalidLicenseKey;

        if (licenseInfo.Enabled)
            return LicenseCheckResult.Expired;

        return new LicenseCheckResult(null, licenseInfo.StartDate?.ToDateTime(TimeOnly.MinValue),
            licenseInfo.Limit);
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
            return;

        // This call throws when EditSettings is not granted, and it is not tied to the request's
        // cancellation.
        await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, CancellationToken.None);

        LicenseToken licenseInfo;
        // Only the exact lowercase values license and trial are handled, and any other type
        // returns without saving.
        if (viewModel.LicenseType == "license")
            licenseInfo = LicenseToken.Create(viewModel.LicenseName, viewModel.LicenseKey);
        else if (viewModel.LicenseType == "trial")
            licenseInfo = LicenseToken.Empty;
        else
            return;

        await _licenseWriter.SaveLicenseAsync(licenseInfo, cancellationToken);
    }
}
