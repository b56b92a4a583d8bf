/// <summary>
/// Hidden strings of the code. Their table is not part of this project, so every id gives the
/// default string.
/// </summary>
static class StringTable
{
    public static string GetString(int id) => ConstantStrings.Default;
}
