/// <summary>
/// Holds a license kind with two optional key parts and converts it to and from the settings
/// string. Each part is trimmed on construction. Format writes the None type name for None, and
/// "Primary;Secondary" for an evaluation key whose parts are both non-empty. Any other token
/// becomes an empty string, which Parse reads back as null.
/// </summary>
record LicenseToken(LicenseKind Kind, string? Primary, string? Secondary)
{
	public string? Primary { get; } = Primary?.Trim();

	public string? Secondary { get; } = Secondary?.Trim();

	public static LicenseToken Create(string product, string key)
	{
		return new LicenseToken(LicenseKind.EvaluationProfessional, product, key);
	}

	public string Format()
	{
		return Kind switch
		{
			LicenseKind.None => LicenseKeyTypeNames.None,
			LicenseKind.EvaluationProfessional when !string.IsNullOrEmpty(Primary) && !string.IsNullOrEmpty(Secondary)
				=> $"{Primary};{Secondary}",
			_ => string.Empty,
		};
	}

	public static LicenseToken? Parse(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		if (value == LicenseKeyTypeNames.None)
		{
			return new LicenseToken(LicenseKind.None, null, null);
		}

		var parts = value.Split(';', StringSplitOptions.None);
		return new LicenseToken(LicenseKind.EvaluationProfessional, parts[0], parts[1]);
	}

	public static readonly LicenseToken Empty = new(LicenseKind.None, null, null);
}
