/*
 * Builds one row per group of an active-time result for a chosen date, combining that day's state,
 * start and end, away time, stopwatch states and seconds since last activity with expected and
 * actual work time for the week and month. CreateFromResult is the entry point; it calls the
 * private helpers for the day's figures and WorktimeService for the period totals. The derived
 * properties are computed on each read from the stored fields, so each is null whenever one of its
 * inputs is null. Group ids are parsed as integer user ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today
{
    public class TodayAllViewModel
    {
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public UserDayState UserDayState { get; set; }
        public string LeaveColor { get; set; }
        public string LeaveType { get; set; }
        public int? StartTime { get; set; }
        public int? EndTime { get; set; }
        public int? ExpectedStartTime { get; set; }
        public int? ExpectedEndTime { get; set; }
        public int? AwayDuringWork { get; set; }
        public int? SecondsSinceLastActiveTime { get; set; }
        public StopwatchViewModel[] Stopwatch { get; set; }
        public int? ExpectedUserWorkHoursInSeconds { get; set; }
        public int? ExpectedWorkTimeWeek { get; set; }
        public int? ExpectedWorkTimeMonth { get; set; }

        public int? ActualWorkTimeWeek { get; set; }
        public int? ActualWorkTimeMonth { get; set; }

        /// <summary>
        /// Lifted int? subtraction, which gives null if either side is null; for example, actual
        /// 144000 minus expected 115200 gives 28800 seconds over.
        /// </summary>
        public int? DeltaWeek
            => ActualWorkTimeWeek - ExpectedWorkTimeWeek;
        
        public int? DeltaMonth
            => ActualWorkTimeMonth - ExpectedWorkTimeMonth;

        /// <summary>
        /// StartTime and EndTime are seconds since midnight, taken from the day's average active
        /// start and end times.
        /// </summary>
        public int? Duration => RangeService.GetDuration(StartTime, EndTime);
        public int? DurationDiff => Duration - ExpectedUserWorkHoursInSeconds;
        /// <summary>
        /// The cast to double? before dividing avoids integer division; for example, 1800 seconds
        /// away in a 28800-second duration gives 6.25.
        /// </summary>
        public double? PercentAway => ((double?) AwayDuringWork / Duration) * 100;


        public static TodayAllViewModel[] CreateFromResult(Date date, Date weekStartDate, Date monthStartDate,
            ActiveDaysResult result,
            GetLastActiveTimeGroup[] lastActiveTimeResult, bool requiredPresenceEnabled, int? requiredPresenceFrom,
            double generalExpectedUserWorkHours, ClientState[] clientStates, RangeService rangeService,
            Dictionary<int, Tuple<int, int>> expectedPresenceByUser, Dictionary<int, int> expectedWorkHoursByUser, ActiveTimeSource activeTimeSource, Leave[] leaves, LeaveType[] leaveTypes)
        {
            // Converts hours to whole seconds; for example, 8 hours gives 28800.
            var generalExpectedUserWorkHoursInSeconds =
                Convert.ToInt32(TimeSpan.FromHours(generalExpectedUserWorkHours).TotalSeconds);

            var model = result.Groups.Select(group =>
            {
                // Only work days feed the expected totals, while the actual totals below use every
                // active day, so time on non-work days adds to actual but not to expected.
                var activeDays = group.ActiveDays.Where(ad => rangeService.IsWorkDay(ad.Day)).ToArray();
                // Null when the group had no activity on the date; SingleOrDefault throws if two
                // entries share that date.
                var day = group.ActiveDays.SingleOrDefault(ad => ad.Day == date);

                // A leave for the user overrides the activity-based state; leaves are matched by
                // comparing the user id as a string with the group id.
                var viewModel = new TodayAllViewModel
                {
                    GroupId = group.GroupId,
                    GroupName = group.GroupName,
                    UserDayState = leaves.FirstOrDefault(leave => leave.UserId.ToString() == group.GroupId) != null ? UserDayState.Leave : GetUserDayState(date, day),
                };
                
                // Reached only in the Leave state, so the inner First finds the user's first leave;
                // Single still throws if the leave type id is unknown.
                var userLeaveType = viewModel.UserDayState == UserDayState.Leave
                    ? leaveTypes.Single(leaveType => leaveType.Id == leaves.First(userLeave => userLeave.UserId.ToString() == group.GroupId).LeaveTypeId)
                    : null;
                
                viewModel.LeaveColor = userLeaveType?.Color;
                viewModel.LeaveType = userLeaveType?.Name;
                // Only the start of the required presence is used, and only when required presence
                // is enabled.
                var (expectedStart, expectedEnd) = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(int.Parse(group.GroupId), requiredPresenceFrom, null, expectedPresenceByUser);

                viewModel.ExpectedStartTime = requiredPresenceEnabled ? expectedStart : null;

                // Both times stay null when there was no activity that day.
                viewModel.StartTime = day != null ? Convert.ToInt32(day.ActiveAverageStartTime.TotalSeconds) : null;
                viewModel.EndTime = day != null ? Convert.ToInt32(day.ActiveAverageEndTime.TotalSeconds) : null;

                // Takes every client state of this user, so the array can hold several entries or
                // none.
                viewModel.Stopwatch = clientStates.Where(clientState => clientState.UserId == int.Parse(group.GroupId))
                    .Select(clientState => new StopwatchViewModel(clientState.StopwatchState)).ToArray();

                // The general value fills in when no per-user value exists, so
                // ExpectedUserWorkHoursInSeconds is never null, which the .Value calls below rely
                // on.
                viewModel.ExpectedUserWorkHoursInSeconds = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(int.Parse(group.GroupId), expectedWorkHoursByUser) ?? generalExpectedUserWorkHoursInSeconds;

                viewModel.AwayDuringWork = GetAwayDuringWork(day);

                // A group missing from the last-active result leaves the field null; Single throws
                // if the group appears twice.
                if (lastActiveTimeResult.Any(lastActive => lastActive.GroupId == group.GroupId))
                {
                    viewModel.SecondsSinceLastActiveTime = GetSecondsSinceLastActiveTime(date,
                        lastActiveTimeResult.Single(lastActive => lastActive.GroupId == group.GroupId).LastActiveTime);
                }

                // Only a lower date bound is applied, so any later days in the result would also
                // count; with shouldReturnZero false, no qualifying day gives null.
                viewModel.ExpectedWorkTimeWeek = WorktimeService.GetExpectedWorkTime(activeDays.Where(weekDay => weekDay.Day >= weekStartDate), viewModel.ExpectedUserWorkHoursInSeconds.Value, false);
                viewModel.ExpectedWorkTimeMonth = WorktimeService.GetExpectedWorkTime(activeDays.Where(monthDay => monthDay.Day >= monthStartDate), viewModel.ExpectedUserWorkHoursInSeconds.Value, false);

                viewModel.ActualWorkTimeWeek = WorktimeService.GetTotalWorkTime(group.ActiveDays.Where(weekDay => weekDay.Day >= weekStartDate), activeTimeSource);
                viewModel.ActualWorkTimeMonth = WorktimeService.GetTotalWorkTime(group.ActiveDays.Where(monthDay => monthDay.Day >= monthStartDate), activeTimeSource);

                return viewModel;
            }).ToArray();

            return model;
        }

        /// <summary>
        /// Null when there was no activity on the date.
        /// </summary>
        private static int? GetAwayDuringWork(GetActiveTimeDay day)
        {
            return day != null ? Convert.ToInt32(day.AwayTotalTime.TotalSeconds) : (int?) null;
        }

        /// <summary>
        /// Gives a value only for today; activity within the last ten minutes counts as 0,
        /// otherwise the elapsed time is used, so a last activity at 14:00 seen at 14:25 gives
        /// 1500.
        /// </summary>
        private static int? GetSecondsSinceLastActiveTime(Date date, DateTime? lastActiveTime)
        {
            if (!lastActiveTime.HasValue || date != Date.Today)
            {
                return null;
            }

            var tenMinutesAgo = DateTime.Now.AddMinutes(-10);
            if (tenMinutesAgo < lastActiveTime)
            {
                return 0;
            }

            return Convert.ToInt32((DateTime.Now - lastActiveTime.Value).TotalSeconds);
        }

        /// <summary>
        /// With no activity the user is Absent, and on past dates any activity means Active. For
        /// today, the user is Active while the average end time is later than ten minutes ago: an
        /// end at 15:00 is Active at 15:05 (14:55 &lt; 15:00) and Away at 15:20.
        /// </summary>
        private static UserDayState GetUserDayState(Date date, GetActiveTimeDay day)
        {
            if (day == null)
            {
                return UserDayState.Absent;
            }

            if (date != Date.Today)
            {
                return UserDayState.Active;
            }

            var now = DateTime.Now;
            now = now.AddMinutes(-10);
            if (now.TimeOfDay < day.ActiveAverageEndTime)
            {
                return UserDayState.Active;
            }

            return UserDayState.Away;
        }
    }
}
