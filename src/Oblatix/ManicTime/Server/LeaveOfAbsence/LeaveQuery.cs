namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leaves that overlap FromDate..ToDate; of every user when UserIds is null.
/// </summary>
public record LeaveQuery(int[]? UserIds, DateOnly FromDate, DateOnly ToDate);
