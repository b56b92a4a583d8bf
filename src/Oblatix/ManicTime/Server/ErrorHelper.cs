/*
 * Builds a log-ready error message for a timeline, adding owner name, device name and schema type
 * to the bare key when a lookup succeeds. CreateTimelineErrorMessageAsync awaits the private
 * lookup, which fetches the timeline and then its owner from the user database. The lookup catches
 * and logs its own failures and returns null, so those failures become the shorter message instead
 * of an exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(
            ITimelineService timelineService, 
            IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            var timelineInfo = await GetTimelineInfoAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // A null lookup result (missing timeline or failed lookup) falls back to the key
            // alone; either way the full exception text from ToString is appended.
            return timelineInfo == null 
                ? $"Error on timeline {timelineKey}. {ex}"
                : $"Error on timeline {timelineInfo.Item1}, {timelineInfo.Item2}, {timelineInfo.Item3}, {timelineInfo.Item4}. {ex}";
        }

        private async Task<Tuple<string, string, string, string>> GetTimelineInfoAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                if (timeline == null) { return null; }

                // SingleOrDefault gives null when no user matches, which becomes an empty display
                // name, but throws when more than one comes back; the catch below turns that into
                // a null result.
                var user = (await _userDatabase.GetUsersAsync(cancellationToken,timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault();

                return Tuple.Create(timelineKey, 
                    user == null ? "" : user.DisplayName, 
                    timeline.GetDeviceDisplayName(), 
                    timeline.Schema.Type.Name);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return null;
            }
        }
    }
}
