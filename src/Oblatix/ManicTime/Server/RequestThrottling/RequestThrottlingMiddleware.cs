using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.RequestThrottling
{
	/// <summary>
	/// Runs each request through the enabled rules whose filters match it. A request that a rule
	/// can neither run nor queue gets 429 with a Retry-After between MinRetryAfter and
	/// MaxRetryAfter seconds. The rules are read from the settings and rebuilt when they change.
	/// </summary>
	public class RequestThrottlingMiddleware
	{
		private readonly RequestDelegate _next;
		private readonly GlobalAppSettings _appSettings;
		private readonly object _syncRoot = new();
		private string _rulesJson;
		private ThrottledRuleQueue[] _ruleQueues = Array.Empty<ThrottledRuleQueue>();

		public RequestThrottlingMiddleware(RequestDelegate next, GlobalAppSettings appSettings)
		{
			_next = next;
			_appSettings = appSettings;
		}

		public async Task Invoke(HttpContext context, RequestStore requestStore)
		{
			var throttling = _appSettings.GetSnapshotForGlobalScope().GetThrottling();
			var request = ThrottlingRequestInfo.Create(context, requestStore);
			var entered = new List<ThrottledRuleQueue>();
			try
			{
				foreach (var queue in GetRuleQueues(throttling).Where(q => q.Matches(request)))
				{
					if (!await queue.EnterAsync(request, context.RequestAborted).ConfigureAwait(false))
					{
						var minRetryAfter = throttling.MinRetryAfter ?? 1;
						var maxRetryAfter = Math.Max(minRetryAfter, throttling.MaxRetryAfter ?? 10);
						context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
						context.Response.Headers.RetryAfter = Random.Shared.Next(minRetryAfter, maxRetryAfter + 1).ToString();
						return;
					}

					entered.Add(queue);
				}

				await _next(context).ConfigureAwait(false);
			}
			finally
			{
				entered.ForEach(queue => queue.Leave(request));
			}
		}

		private ThrottledRuleQueue[] GetRuleQueues(Throttling throttling)
		{
			var rulesJson = throttling?.ToJson();
			lock (_syncRoot)
			{
				if (rulesJson != _rulesJson)
				{
					_rulesJson = rulesJson;
					_ruleQueues = CreateRules(throttling).Select(rule => new ThrottledRuleQueue(rule)).ToArray();
				}

				return _ruleQueues;
			}
		}

		/// <summary>
		/// Configured rules replace the default rules' equivalent filters; a default rule left
		/// without filters is dropped, and so is a rule without limits.
		/// </summary>
		private static IEnumerable<ThrottlingRule> CreateRules(Throttling throttling)
		{
			if (throttling == null || throttling.Enabled == false)
			{
				return Array.Empty<ThrottlingRule>();
			}

			var rules = throttling.Rules ?? Array.Empty<ThrottlingRule>();
			var configuredFilters = rules.SelectMany(ThrottledRuleQueue.GetFilters).ToHashSet(new ThrottlingRuleFilterEquivalentComparer());
			var defaultRules = (throttling.DefaultRules ?? Array.Empty<ThrottlingRule>())
				.Select(rule => rule.WithFilters(ThrottledRuleQueue.GetFilters(rule).Where(filter => !configuredFilters.Contains(filter)).ToArray()))
				.Where(rule => rule.Filters.Length > 0);
			return rules.Concat(defaultRules).Where(rule => rule.Enabled != false && !rule.HasNoLimits());
		}
	}
}
