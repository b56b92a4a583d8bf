/// <summary>
/// None comes first, so it is the default LicenseKind value.
/// </summary>
enum LicenseKind
{
    None,
    EvaluationProfessional
}
