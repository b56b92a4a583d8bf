namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A record, so two instances with equal Id, Name and Color compare equal.
/// </summary>
public record LeaveType(int Id, string Name, string Color);
