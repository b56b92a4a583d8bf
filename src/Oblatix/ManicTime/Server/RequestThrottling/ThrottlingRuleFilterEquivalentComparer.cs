/*
 * Compares throttling rule filters by content: the request type must match exactly, while method
 * and path match with ordinal case-insensitive comparison, and two nulls count as equal.
 */
namespace Oblatix.ManicTime.Server.RequestThrottling
{
	public class ThrottlingRuleFilterEquivalentComparer : IEqualityComparer<ThrottlingRuleFilter>
	{
		public bool Equals(ThrottlingRuleFilter x, ThrottlingRuleFilter y)
		{
			if (ReferenceEquals(x, y))
			{
				return true;
			}

			return
				x is not null &&
				y is not null &&
				x.Type == y.Type &&
				EqualIgnoringCase(x.Method, y.Method) &&
				EqualIgnoringCase(x.Path, y.Path);
		}

		/// <summary>
		/// Uses case-insensitive hashes so that filters Equals treats as equal, such as GET and
		/// get, hash alike.
		/// </summary>
		public int GetHashCode(ThrottlingRuleFilter obj) =>
			(obj.Type, obj.Method?.GetHashCode(StringComparison.OrdinalIgnoreCase), obj.Path?.GetHashCode(StringComparison.OrdinalIgnoreCase)).GetHashCode();

		private static bool EqualIgnoringCase(string a, string c) =>
			a is null && c is null ||
			a is not null && c is not null && a.Equals(c, StringComparison.OrdinalIgnoreCase);
	}
}
