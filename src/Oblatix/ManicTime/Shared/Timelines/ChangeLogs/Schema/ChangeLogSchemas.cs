namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The schemas of the timelines that the clients publish (the names the setup files write).
/// </summary>
public static class ChangeLogSchemas
{
    public static readonly ChangeLogSchema ComputerUsage = new(new ChangeLogSchemaType("ManicTime/ComputerUsage"));

    public static readonly ChangeLogSchema Tag = new(new ChangeLogSchemaType("ManicTime/Tags"));
}
