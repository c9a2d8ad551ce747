/*
 * Finds this assembly's embedded translation files and takes the code between the fixed prefix and
 * the .json suffix. Each code is paired with its culture's native name, and the list is sorted by
 * that name in the current culture.
 */
using System.Globalization;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Lists the display languages whose translation file ships with the program (resources
/// <c>Oblatix.CyveTor.Shared.TranslationServices.Translations.{code}.json</c>), by name.
/// </summary>
public class LanguagesEnumerator
{
    private const string ResourcePrefix = "Oblatix.CyveTor.Shared.TranslationServices.Translations.";
    private const string ResourceSuffix = ".json";

    /// <summary>
    /// For example, a resource ending in Translations.de.json gives the code de. A resource named
    /// with an unknown culture code makes GetCultureInfo throw.
    /// </summary>
    public LanguageModel[] GetAllLanguages() => typeof(LanguagesEnumerator).Assembly.GetManifestResourceNames()
        .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal) && name.EndsWith(ResourceSuffix, StringComparison.Ordinal))
        .Select(name => name[ResourcePrefix.Length..^ResourceSuffix.Length])
        .Select(code => new LanguageModel(code, CultureInfo.GetCultureInfo(code).NativeName))
        .OrderBy(language => language.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToArray();
}
