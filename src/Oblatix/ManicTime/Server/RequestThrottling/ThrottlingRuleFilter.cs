/*
 * Describes which requests a throttling rule selects, by request type, HTTP method and path. The
 * predefined AllRequests filter leaves all three null.
 */
using Oblatix.ManicTime.Server.Host;

namespace Oblatix.ManicTime.Server.RequestThrottling
{
	public class ThrottlingRuleFilter
	{
		public HttpRequestType? Type { get; }

		public string Method { get; }

		public string Path { get; }

		public ThrottlingRuleFilter(
			HttpRequestType? type,
			string method,
			string path)
		{
			Type = type;
			Method = method;
			Path = path;
		}

		//
		// Predefined filters
		//

		public static readonly ThrottlingRuleFilter AllRequests = new(
			type: null,
			method: null,
			path: null);
	}
}
