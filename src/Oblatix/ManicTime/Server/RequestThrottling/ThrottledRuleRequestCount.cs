/*
 * Counts the requests in flight under one throttling rule, in total and, where the rule sets
 * per-user or per-IP limits, per user id and per remote IP address. A caller checks CanAdd before
 * a request starts, calls Add when it starts, and calls Remove with the same request when it ends,
 * so the counts stay matched. Per-user and per-IP dictionaries are only written when the rule has
 * the matching limit.
 */
using System.Net;

namespace Oblatix.ManicTime.Server.RequestThrottling
{
	public class ThrottledRuleRequestCount
	{
		public ThrottlingRule Rule { get; }

		public int TotalRequestCount { get; set; }
		public Dictionary<int, int> RequestCountByUser { get; }
		public Dictionary<IPAddress, int> RequestCountByIp { get; }

		public ThrottledRuleRequestCount(ThrottlingRule rule)
		{
			Rule = rule;

			TotalRequestCount = 0;
			RequestCountByUser = new Dictionary<int, int>();
			RequestCountByIp = new Dictionary<IPAddress, int>();
		}

		public bool CanAdd(ThrottlingRequestInfo request)
		{
			// A null limit makes the lifted comparison false, so that limit is not enforced. For
			// example, MaxConcurrency 4 with 4 counted requests refuses the fifth.
			if (TotalRequestCount >= Rule.MaxConcurrency)
			{
				return false;
			}

			if (Rule.MaxConcurrencyPerUser is not null)
			{
				// Users not yet counted read as 0. Requests without a signed-in user all share
				// user id 0.
				var requestCountForUser = RequestCountByUser.GetValueOrDefault(request.UserId);
				if (requestCountForUser >= Rule.MaxConcurrencyPerUser)
				{
					return false;
				}
			}

			if (Rule.MaxConcurrencyPerIp is not null)
			{
				var requestCountForIp = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress);
				if (requestCountForIp >= Rule.MaxConcurrencyPerIp)
				{
					return false;
				}
			}

			return true;
		}

		public void Add(ThrottlingRequestInfo request)
		{
			TotalRequestCount += 1;
			if (Rule.MaxConcurrencyPerUser is not null)
			{
				RequestCountByUser[request.UserId] = RequestCountByUser.GetValueOrDefault(request.UserId) + 1;
			}
			if (Rule.MaxConcurrencyPerIp is not null)
			{
				RequestCountByIp[request.RemoteIpAddress] = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress) + 1;
			}
		}

		public void Remove(ThrottlingRequestInfo request)
		{
			TotalRequestCount -= 1;
			if (Rule.MaxConcurrencyPerUser is not null)
			{
				var requestCountForUser = RequestCountByUser.GetValueOrDefault(request.UserId);

				// The entry is removed rather than set to 0, so the dictionary holds only users
				// with requests in flight.
				if (requestCountForUser == 1)
				{
					RequestCountByUser.Remove(request.UserId);
				}
				else
				{
					RequestCountByUser[request.UserId] = requestCountForUser - 1;
				}
			}

			if (Rule.MaxConcurrencyPerIp is not null)
			{
				var requestCountForIp = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress);

				if (requestCountForIp == 1)
				{
					RequestCountByIp.Remove(request.RemoteIpAddress);
				}
				else
				{
					RequestCountByIp[request.RemoteIpAddress] = requestCountForIp - 1;
				}
			}
		}
	}
}
