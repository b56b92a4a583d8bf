/// <summary>
/// Holds publicly writable static string fields, each starting empty, that any code can read or
/// reassign.
/// </summary>
static class ConstantStrings {
    public static string Default = string.Empty;
    public static string Token = string.Empty;
    public static string Prefix = string.Empty;
    public static string Suffix = string.Empty;
    public static string Separator = string.Empty;
    public static string Marker = string.Empty;
    public static string Terminator = string.Empty;
}
