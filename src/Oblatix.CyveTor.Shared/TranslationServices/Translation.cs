namespace Oblatix.CyveTor.Shared.TranslationServices;

/// <summary>
/// The texts of one display language, by translation key (e.g. <c>administration.permissions.Administrator</c>).
/// </summary>
public class Translation(IReadOnlyDictionary<string, string> mapper) : ITranslation
{
    public IReadOnlyDictionary<string, string> Mapper { get; } = mapper;

    public string Translate(string key) => Mapper.GetValueOrDefault(key) ?? key;
}
