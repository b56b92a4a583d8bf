/*
 * Describes one throttling rule: an optional on/off flag, the filters that pick its requests, and
 * optional limits on total, per-user and per-IP concurrency and on queue length.
 */
namespace Oblatix.ManicTime.Server.RequestThrottling
{
	public class ThrottlingRule
	{
		public bool? Enabled { get; }

		public ThrottlingRuleFilter[] Filters { get; }

		public int? MaxConcurrency { get; }
		public int? MaxConcurrencyPerUser { get; }
		public int? MaxConcurrencyPerIp { get; }
		public int? MaxQueueLength { get; }

		public ThrottlingRule(
			bool? enabled,
			ThrottlingRuleFilter[] filters,
			int? maxConcurrency,
			int? maxConcurrencyPerUser,
			int? maxConcurrencyPerIp,
			int? maxQueueLength)
		{
			Enabled = enabled;
			Filters = filters;
			MaxConcurrency = maxConcurrency;
			MaxConcurrencyPerUser = maxConcurrencyPerUser;
			MaxConcurrencyPerIp = maxConcurrencyPerIp;
			MaxQueueLength = maxQueueLength;
		}

		/// <summary>
		/// Returns a new rule with the same flag and limits but different filters. This rule is
		/// left unchanged.
		/// </summary>
		public ThrottlingRule WithFilters(ThrottlingRuleFilter[] filters) =>
			new(
				enabled: Enabled,
				filters: filters,
				maxConcurrency: MaxConcurrency,
				maxConcurrencyPerUser: MaxConcurrencyPerUser,
				maxConcurrencyPerIp: MaxConcurrencyPerIp,
				maxQueueLength: MaxQueueLength);

		/// <summary>
		/// True only when all four limits are null. The flag and the filters play no part.
		/// </summary>
		public bool HasNoLimits() =>
			MaxConcurrency is null &&
			MaxConcurrencyPerUser is null &&
			MaxConcurrencyPerIp is null &&
			MaxQueueLength is null;
	}
}
