namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Which documents of a type: all of them, narrowed by ids, keys, owner, index and timestamp.
/// </summary>
public record DocumentQuery
{
    public static DocumentQuery All { get; } = new();

    public IReadOnlyList<string>? Ids { get; private init; }
    public IReadOnlyList<string>? Keys { get; private init; }
    public string? Owner { get; private init; }
    public string? Index { get; private init; }
    public string? Timestamp { get; private init; }

    public DocumentQuery WithIds(params string[] ids) => this with { Ids = ids };

    public DocumentQuery WithKeys(params string[] keys) => this with { Keys = keys };

    public DocumentQuery WithOwner(string owner) => this with { Owner = owner };

    public DocumentQuery WithIndex(string index) => this with { Index = index };

    public DocumentQuery WithTimestamp(string timestamp) => this with { Timestamp = timestamp };
}
