/*
 * Checks LicenseToken parsing and formatting. Null or blank text parses to null, and "trial" has
 * kind None. " name ; key " trims to two parts of kind EvaluationProfessional and formats as
 * "name;key". An empty second part formats as empty, and text with no ";" throws.
 */
using Xunit;

namespace Server.Tests;

public class LicenseTokenTests
{
    [Fact]
    public void ParseTrimsPartsGivesNullForBlankAndFormatsBack()
    {
        Assert.Null(LicenseToken.Parse(null));
        Assert.Null(LicenseToken.Parse("  "));

        var trial = LicenseToken.Parse("trial");
        Assert.Equal(LicenseKind.None, trial.Kind);
        Assert.Equal("trial", trial.Format());

        var key = LicenseToken.Parse(" name ; key ");
        Assert.Equal(LicenseKind.EvaluationProfessional, key.Kind);
        Assert.Equal("name", key.Primary);
        Assert.Equal("key", key.Secondary);
        Assert.Equal("name;key", key.Format());

        Assert.Equal(string.Empty, LicenseToken.Create("name", "").Format());
        Assert.Throws<IndexOutOfRangeException>(() => LicenseToken.Parse("no separator"));
    }
}
