/// <summary>
/// Gives the screenshot settings of the licence that the account holds for the scope, or null.
/// </summary>
interface ILicenseResolver
{
    ScreenshotSettings? Resolve(string account, string scope);
}
