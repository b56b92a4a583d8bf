namespace Oblatix.ManicTime.Shared.DocumentDb;

public enum DocumentDatabaseBatchCommandType
{
    Create,
    Update,
    Delete
}
