namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// A store of one or more document types on the <see cref="DocumentDatabase"/>; every registered one is configured
/// once at start, before it is used.
/// </summary>
public interface IDocumentDatabase
{
    void Configure();
}
