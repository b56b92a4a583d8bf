/*
 * Holds user ids and a date range, the inputs for loading work settings.
 */
using System;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkSettingsParametersQuery(int[] UserIds, DateOnly From, DateOnly To);
