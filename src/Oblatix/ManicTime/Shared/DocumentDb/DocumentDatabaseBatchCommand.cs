namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentDatabaseBatchCommand<T>(DocumentDatabaseBatchCommandType Type, T Document);

public static class DocumentDatabaseBatchCommand
{
    public static DocumentDatabaseBatchCommand<T> Create<T>(T document) => new(DocumentDatabaseBatchCommandType.Create, document);

    public static DocumentDatabaseBatchCommand<T> Update<T>(T document) => new(DocumentDatabaseBatchCommandType.Update, document);

    public static DocumentDatabaseBatchCommand<T> Delete<T>(T document) => new(DocumentDatabaseBatchCommandType.Delete, document);
}
