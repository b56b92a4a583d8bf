/*
 * Reads the throttling settings stored under the "web.throttling" key of a settings reader.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.RequestThrottling
{
	public static class ThrottlingSettingsExtensions
	{
		public static Throttling GetThrottling(this IAppSettingsReader settings) => settings.Get<Throttling>("web.throttling");
	}
}
