namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// A file sent with a mail, read from <see cref="FileName"/> when the mail is sent. An inline attachment is shown in
/// the HTML body where it refers to <c>cid:</c><see cref="ContentId"/>.
/// </summary>
public record Attachment
{
    public required string FileName { get; init; }

    public required string ContentType { get; init; }

    /// <summary>
    /// The file name the recipient sees; the name of <see cref="FileName"/> where null.
    /// </summary>
    public string? Name { get; init; }

    public string? ContentId { get; init; }

    public bool IsInline { get; init; }
}
