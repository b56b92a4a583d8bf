/// <summary>
/// Pairs a license scope with screenshot settings; Default has an empty scope and screenshots
/// turned off.
/// </summary>
internal record SettingsPair(LicenseToken Scope, ScreenshotSettings Screenshots)
{
  public static readonly SettingsPair Default =
    new SettingsPair(LicenseToken.Empty, new ScreenshotSettings(false, null, ArrayResources.GetInt32(5)));
}
