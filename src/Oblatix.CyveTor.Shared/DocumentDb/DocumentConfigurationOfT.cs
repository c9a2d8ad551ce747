using System.Globalization;
using System.Linq.Expressions;

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// How documents of type T are stored: their type name, where their id, key, index, owner and concurrency timestamp
/// come from, which members stay out of the stored data, and how the stored metadata goes back into a document.
/// Without an id, a type holds one document. An id that is null on create is taken from the type's sequence
/// (1, 2, …) unless the sequence is disabled or the id is computed.
/// </summary>
public class DocumentConfiguration<T>
{
    private readonly HashSet<string> _notSerialized = [];

    internal string DocumentType { get; private set; } = typeof(T).Name;
    internal Func<T, string?> GetId { get; private set; } = _ => string.Empty;
    internal bool UsesSequence { get; private set; }
    internal Func<T, string?> GetKey { get; private set; } = _ => null;
    internal Func<T, string?> GetIndex { get; private set; } = _ => null;
    internal Func<T, string?> GetOwner { get; private set; } = _ => null;
    internal Func<T, string?>? GetTimestamp { get; private set; }
    internal Func<string?, string>? NextTimestamp { get; private set; }
    internal Func<T, DocumentMetadata, T> UpdateDocumentMetadata { get; private set; } = (document, _) => document;
    internal IReadOnlySet<string> NotSerialized => _notSerialized;

    public DocumentConfiguration<T> SetDocumentType(string documentType)
    {
        DocumentType = documentType;
        return this;
    }

    public DocumentConfiguration<T> SetId(Func<T, object?> id, bool fullTextSearch = false, bool uniqueConstraint = true)
    {
        GetId = d => Format(id(d));
        UsesSequence = true;
        return this;
    }

    public DocumentConfiguration<T> SetComputedId(Func<T, string> id)
    {
        GetId = id;
        UsesSequence = false;
        return this;
    }

    public DocumentConfiguration<T> DisableSequence()
    {
        UsesSequence = false;
        return this;
    }

    public DocumentConfiguration<T> SetKey(Func<T, object?> key, bool fullTextSearch = false) => SetComputedKey(d => Format(key(d)));

    public DocumentConfiguration<T> SetComputedKey(Func<T, string?> key)
    {
        GetKey = key;
        return this;
    }

    public DocumentConfiguration<T> SetIndex(Func<T, object?> index, bool fullTextSearch = false) => SetComputedIndex(d => Format(index(d)));

    public DocumentConfiguration<T> SetComputedIndex(Func<T, string?> index)
    {
        GetIndex = index;
        return this;
    }

    public DocumentConfiguration<T> SetOwner(Func<T, object?> owner, bool fullTextSearch = false) => SetComputedOwner(d => Format(owner(d)));

    public DocumentConfiguration<T> SetComputedOwner(Func<T, string?> owner)
    {
        GetOwner = owner;
        return this;
    }

    /// <summary>
    /// The document's concurrency timestamp (null for a new document) and how the next one follows from the stored
    /// one (null on create). An update or a delete by timestamp is refused where the stored timestamp differs.
    /// </summary>
    public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string?> timestamp, Func<string?, string> nextTimestamp)
    {
        GetTimestamp = timestamp;
        NextTimestamp = nextTimestamp;
        return this;
    }

    /// <summary>
    /// The member that holds the time the document was last written; the database sets it.
    /// </summary>
    public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, object?>> updatedUtcTime, bool fullTextSearch = false,
        bool serialize = true)
    {
        return serialize ? this : DoNotSerialize(updatedUtcTime);
    }

    public DocumentConfiguration<T> DoNotSerialize(Expression<Func<T, object?>> member)
    {
        var body = member.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : member.Body;
        _notSerialized.Add(((MemberExpression)body).Member.Name);
        return this;
    }

    /// <summary>
    /// Gives the stored metadata back to a document that is read or written.
    /// </summary>
    public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
    {
        UpdateDocumentMetadata = updateDocumentMetadata;
        return this;
    }

    private static string? Format(object? value) => value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
}
