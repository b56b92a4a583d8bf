/*
 * Holds the throttling settings as given, without checks: an optional on/off switch, optional
 * minimum and maximum retry-after values, and two rule arrays, default rules and rules.
 */
namespace Oblatix.ManicTime.Server.RequestThrottling
{
	public class Throttling
	{
		public bool? Enabled { get; }
		public int? MinRetryAfter { get; }
		public int? MaxRetryAfter { get; }

		public ThrottlingRule[] DefaultRules { get; }
		public ThrottlingRule[] Rules { get; }

		public Throttling(
			bool? enabled,
			int? minRetryAfter,
			int? maxRetryAfter,
			ThrottlingRule[] defaultRules,
			ThrottlingRule[] rules)
		{
			Enabled = enabled;
			MinRetryAfter = minRetryAfter;
			MaxRetryAfter = maxRetryAfter;
			DefaultRules = defaultRules;
			Rules = rules;
		}
	}
}
