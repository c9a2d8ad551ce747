using System.Collections.Concurrent;
using System.Text.Json;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;

namespace Oblatix.CyveTor.Shared.TranslationServices;

/// <summary>
/// Gives the translation of the display language of the current settings scopes (setting <c>display.language</c>, a
/// user's over the server's), read once from the translation files that ship with the program
/// (<c>Translations/{language}.json</c>). A language without a file, or no language set, gets English. The invoice
/// labels saved in the settings replace the texts of their <c>invoicing.*</c> keys.
/// </summary>
public class TranslationCache(GlobalAppSettings appSettings)
{
    private const string LanguageSettingKey = "display.language";
    private const string English = "en";
    private const string ResourcePrefix = "Oblatix.CyveTor.Shared.TranslationServices.Translations.";
    private const string ResourceSuffix = ".json";

    private static readonly Lazy<HashSet<string>> Languages = new(() => typeof(TranslationCache).Assembly
        .GetManifestResourceNames()
        .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal) && name.EndsWith(ResourceSuffix, StringComparison.Ordinal))
        .Select(name => name[ResourcePrefix.Length..^ResourceSuffix.Length])
        .ToHashSet(StringComparer.OrdinalIgnoreCase));

    private ConcurrentDictionary<(string Language, bool ReturnEnglishWhenUnknown), Translation> _translations = new();

    /// <param name="returnEnglishWhenUnknown">
    /// Whether a key that the display language has no text for maps to its English text; else it is left out of
    /// <see cref="Translation.Mapper"/>, for the caller's own fallback.
    /// </param>
    public Task<Translation> GetTranslationAsync(bool returnEnglishWhenUnknown = true, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_translations.GetOrAdd((GetDisplayLanguage(), returnEnglishWhenUnknown), Create));
    }

    public Task<Translation> GetTranslationAsync(CancellationToken ct) => GetTranslationAsync(true, ct);

    /// <summary>
    /// Drops the cached translations; the next request reads them again.
    /// </summary>
    public void Invalidate() => _translations = new();

    private string GetDisplayLanguage()
    {
        var language = appSettings.GetSnapshot().Get<string?>(LanguageSettingKey);
        foreach (var candidate in new[] { language, language?.Split('-')[0] })
        {
            if (!string.IsNullOrEmpty(candidate) && Languages.Value.TryGetValue(candidate, out var shipped))
            {
                return shipped;
            }
        }

        return English;
    }

    private Translation Create((string Language, bool ReturnEnglishWhenUnknown) key)
    {
        var texts = Read(key.Language);
        if (key.ReturnEnglishWhenUnknown && key.Language != English)
        {
            var merged = Read(English);
            foreach (var (textKey, text) in texts)
            {
                merged[textKey] = text;
            }

            texts = merged;
        }

        var invoiceLabels = appSettings.GetSnapshot().GetInvoiceTranslations();
        foreach (var property in invoiceLabels == null ? [] : typeof(InvoiceTranslations).GetProperties())
        {
            if (property.GetValue(invoiceLabels) is string { Length: > 0 } label)
            {
                texts["invoicing." + JsonNamingPolicy.CamelCase.ConvertName(property.Name)] = label;
            }
        }

        return new Translation(texts);
    }

    private static Dictionary<string, string> Read(string language) =>
        JsonConvert.DeserializeObject<Dictionary<string, string>>(
            ResourceHelper.GetStringResourceByFullName(ResourcePrefix + language + ResourceSuffix, typeof(TranslationCache).Assembly))
        ?? throw new InvalidDataException($"The translation file of '{language}' is empty.");
}
