namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A display language the server ships a translation for: its code (e.g. <c>en</c>) and its name in itself.
/// </summary>
public record LanguageModel(string Code, string Name);
