static class LicenseKeyTypeNames
{
    /// <summary>
    /// The word that the setup files write for a trial.
    /// </summary>
    public const string None = "trial";
}
