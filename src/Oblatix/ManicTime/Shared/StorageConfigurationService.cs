namespace Oblatix.ManicTime.Shared;

public static class StorageConfigurationService
{
    /// <summary>
    /// The storage provider used where the settings name none; the start sets it.
    /// </summary>
    public static string DefaultProviderName { get; set; }
}
