namespace Oblatix.CyveTor.Shared.TranslationServices;

/// <summary>
/// Gives the text of a translation key (e.g. <c>setup.adminTitle</c>) in one display language.
/// </summary>
public interface ITranslation
{
    /// <summary>
    /// The text of the key; the key itself where the translation has no text for it.
    /// </summary>
    string Translate(string key);
}
