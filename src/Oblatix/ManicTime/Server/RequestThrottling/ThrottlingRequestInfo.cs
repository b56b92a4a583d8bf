/*
 * Captures the parts of an HTTP request that throttling works with: method, path, request type,
 * remote IP address and user id. Create fills these from the HttpContext and uses user id 0 when
 * the request store has no user.
 */
using System.Net;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Host;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.RequestThrottling
{
	public class ThrottlingRequestInfo
	{
		public string Method { get; }
		public string Path { get; }
		public HttpRequestType Type { get; }
		public IPAddress RemoteIpAddress { get; }
		public int UserId { get; }

		public ThrottlingRequestInfo(string method, string path, HttpRequestType type, IPAddress remoteIpAddress, int userId)
		{
			Method = method;
			Path = path;
			Type = type;
			RemoteIpAddress = remoteIpAddress;
			UserId = userId;
		}

		//
		// Factory
		//

		public static ThrottlingRequestInfo Create(HttpContext context, RequestStore requestStore) =>
			new(
				method: context.Request.Method,
				path: context.Request.Path,
				type: GetRequestType(context.Request),
				remoteIpAddress: context.Connection.RemoteIpAddress,
				userId: requestStore.User?.UserId ?? 0);

		/// <summary>
		/// Api is tested first, so a request that both checks accept counts as Api. A request that
		/// neither accepts is Other.
		/// </summary>
		private static HttpRequestType GetRequestType(HttpRequest request) =>
			ApiHelper.IsApiRequest(request) ? HttpRequestType.Api :
			ApiHelper.IsJavascriptRequest(request) ? HttpRequestType.Js :
			HttpRequestType.Other;
	}
}
