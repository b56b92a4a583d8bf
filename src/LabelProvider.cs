/// <summary>
/// Returns display text looked up in the string table by a fixed id.
/// </summary>
class LabelProvider
{
	public string GetLabel()
	{
		return StringTable.GetString(16253);
	}
}
