/*
 * Builds the start/end report model from an active-days query result. CreateFromResult runs
 * GetItems over every group, turning the lazy sequence into an array once, then derives the header
 * from those items. Each item averages its group's days. When the group maps to a user through
 * GetUserIdFromGroupId, the item also takes that user's expected duration and presence window,
 * falling back to the supplied defaults. The header averages only items that have data, and adds
 * early/late totals only when both presence bounds are given and grouping is not mode 1.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

public class StartEndViewModel
{
	public StartEndHeaderViewModel Header { get; set; }

	public StartEndItemViewModel[] Items { get; set; }

	private static IEnumerable<StartEndItemViewModel> GetItems(ActiveDaysResult result, int? requiredPresenceFrom, int? requiredPresenceTo, int? expectedUserWorkHours, int groupBy, Dictionary<int, Tuple<int, int>> expectedPresenceByUser, Dictionary<int, int> expectedUserWorkHoursByUser)
	{
		return result.Groups.Select(t =>
		{
			var startEndItemViewModel = new StartEndItemViewModel
			{
				GroupId = t.GroupId,
				GroupName = t.GroupName,
				DataExists = t.ActiveDays.Any()
			};
			// Averages cover active days only; a group with none gets null here and DataExists
			// false, which CreateHeader relies on.
			startEndItemViewModel.AverageStartTime = t.ActiveDays.Any() ? (int)t.ActiveDays.Average(day => day.ActiveAverageStartTime.TotalSeconds) : null;
			startEndItemViewModel.AverageEndTime = t.ActiveDays.Any() ? (int)t.ActiveDays.Average(day => day.ActiveAverageEndTime.TotalSeconds) : null;
			// The sum is divided by the day count and truncated: three days totalling 27000
			// seconds give 9000.
			startEndItemViewModel.AverageActiveTime = t.ActiveDays.Any() ? (int)(t.ActiveDays.Sum(day => day.ActiveTotalTime.TotalSeconds) / t.ActiveDays.Length) : null;
			startEndItemViewModel.AverageAwayTime = t.ActiveDays.Any() ? (int)(t.ActiveDays.Sum(day => day.AwayTotalTime.TotalSeconds) / t.ActiveDays.Length) : null;
			startEndItemViewModel.Duration = t.ActiveDays.Any() ? (int?)t.ActiveDays.Average(day => RangeService.GetDuration(day.ActiveAverageStartTime, day.ActiveAverageEndTime)) : null;
			int? userIdFromGroupId = GetUserIdFromGroupId(startEndItemViewModel.GroupId, groupBy);
			// Only user-based groupings get an expected duration; the per-user value wins, else
			// the shared default, which may itself be null.
			startEndItemViewModel.ExpectedDuration = ((!userIdFromGroupId.HasValue) ? null : (CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userIdFromGroupId.Value, expectedUserWorkHoursByUser) ?? expectedUserWorkHours));
			Tuple<int?, int?> requiredPresence = (userIdFromGroupId.HasValue ? CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userIdFromGroupId.Value, requiredPresenceFrom, requiredPresenceTo, expectedPresenceByUser) : new Tuple<int?, int?>(null, null));
			// Both window bounds are needed; otherwise the expected times and the early/late
			// counts stay null.
			if (requiredPresence.Item1.HasValue && requiredPresence.Item2.HasValue)
			{
				startEndItemViewModel.ExpectedStartTime = requiredPresence.Item1;
				startEndItemViewModel.ExpectedEndTime = requiredPresence.Item2;
				// Leaving is checked against the window end and arriving against its start; groups
				// without worked work days get null rather than zero.
				startEndItemViewModel.DaysEarlyLeave = !t.WorkedWorkDays.Any() ? null : StartEndViewModelHelper.GetTotalEarlyLeave(t.WorkedWorkDays, requiredPresence.Item2.Value);
				startEndItemViewModel.DaysLateForWork = !t.WorkedWorkDays.Any() ? null : StartEndViewModelHelper.GetTotalLateForWork(t.WorkedWorkDays, requiredPresence.Item1.Value);
			}
			return startEndItemViewModel;
		});
	}

	private static int? GetUserIdFromGroupId(string groupId, int groupBy)
	{
		// Mode 2 parses the whole id, and mode 3 the part before the first ';', so "17;5" yields
		// 17; int.Parse throws on non-numeric text.
		return groupBy switch
		{
			2 => int.Parse(groupId), 
			3 => int.Parse(groupId.Split(';')[0]), 
			_ => null, 
		};
	}

	public static StartEndViewModel CreateFromResult(ActiveDaysResult result, int? requiredPresenceFrom, int? requiredPresenceTo, int? expectedUserWorkHours, int groupBy, Dictionary<int, Tuple<int, int>> expectedPresenceByUser, Dictionary<int, int> expectedDurationByUser)
	{
		StartEndItemViewModel[] itemsArray = GetItems(result, requiredPresenceFrom, requiredPresenceTo, expectedUserWorkHours, groupBy, expectedPresenceByUser, expectedDurationByUser).ToArray();
		StartEndHeaderViewModel header = CreateHeader(itemsArray: itemsArray, canEnableRequiredPresence: requiredPresenceFrom.HasValue && requiredPresenceTo.HasValue && groupBy != 1);
		return new StartEndViewModel
		{
			Items = itemsArray,
			Header = header
		};
	}

	private static StartEndHeaderViewModel CreateHeader(StartEndItemViewModel[] itemsArray, bool canEnableRequiredPresence)
	{
		if (itemsArray == null || itemsArray.Length == 0)
		{
			return new StartEndHeaderViewModel();
		}
		// Items without data carry null averages, so the .Value reads below would throw without
		// this filter.
		StartEndItemViewModel[] itemsWithData = itemsArray.Where(item => item.DataExists).ToArray();
		if (itemsWithData.Length == 0)
		{
			return new StartEndHeaderViewModel();
		}
		StartEndHeaderViewModel startEndHeaderViewModel = new StartEndHeaderViewModel
		{
			AverageStartTime = (int)itemsWithData.Average(item => item.AverageStartTime.Value),
			AverageEndTime = (int)itemsWithData.Average(item => item.AverageEndTime.Value),
			AverageStartTimeOk = true,
			AverageEndTimeOk = true,
			AverageDuration = (int)itemsWithData.Average(item => item.Duration.Value),
			AverageDurationOk = true
		};
		if (!canEnableRequiredPresence)
		{
			return startEndHeaderViewModel;
		}
		startEndHeaderViewModel.RequiredPresenceEnabled = true;
		// Summing nullable counts skips nulls, so items 2, null and 1 total 3, and all-null items
		// total 0, which reads as Ok.
		startEndHeaderViewModel.TotalEarlyLeave = itemsArray.Sum(item => item.DaysEarlyLeave);
		startEndHeaderViewModel.TotalLateForWork = itemsArray.Sum(item => item.DaysLateForWork);
		startEndHeaderViewModel.TotalEarlyLeaveOk = startEndHeaderViewModel.TotalEarlyLeave == 0;
		startEndHeaderViewModel.TotalLateForWorkOk = startEndHeaderViewModel.TotalLateForWork == 0;
		return startEndHeaderViewModel;
	}
}
