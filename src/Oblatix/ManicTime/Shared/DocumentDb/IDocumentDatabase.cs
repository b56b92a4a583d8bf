namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// A store on the document database; Configure runs once, when the program starts.
/// </summary>
public interface IDocumentDatabase
{
    void Configure();
}
