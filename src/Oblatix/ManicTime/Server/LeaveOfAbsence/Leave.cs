namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A user's leave of one type, From and To both included.
/// </summary>
public record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To);
