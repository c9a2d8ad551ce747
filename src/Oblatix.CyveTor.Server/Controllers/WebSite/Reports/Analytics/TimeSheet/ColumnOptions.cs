/*
 * Pairs each requested column type with a title, using the translation where one exists and the
 * built-in English title otherwise.
 */
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

/// <summary>
/// Makes timesheet columns with their titles, translated (<c>timesheet.columns.*</c>) where the translation has them.
/// </summary>
public static class ColumnOptions
{
    /// <summary>
    /// Holds a title for every ColumnType member; a value outside the enum would make GetColumns
    /// throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<ColumnType, string> EnglishTitles = new()
    {
        [ColumnType.AllTags] = "Tags",
        [ColumnType.FirstLevelTags] = "Tag 1",
        [ColumnType.SecondLevelTags] = "Tag 2",
        [ColumnType.ThirdLevelTags] = "Tag 3",
        [ColumnType.FourthLevelTags] = "Tag 4",
        [ColumnType.FifthLevelTags] = "Tag 5",
        [ColumnType.SixthLevelTags] = "Tag 6",
        [ColumnType.Days] = "Day",
        [ColumnType.Months] = "Month",
        [ColumnType.Years] = "Year",
        [ColumnType.Timeline] = "Timeline",
        [ColumnType.Notes] = "Notes",
        [ColumnType.User] = "User",
        [ColumnType.Source] = "Source",
        [ColumnType.Billable] = "Billable"
    };

    /// <summary>
    /// The key is the type name with its first letter lowered; for example, FirstLevelTags gives
    /// timesheet.columns.firstLevelTags.
    /// </summary>
    public static ColumnOption[] GetColumns(ITranslation translation, IEnumerable<ColumnType> columnTypes) =>
        columnTypes.Select(type => new ColumnOption(type, Translate(translation, "timesheet.columns." + char.ToLowerInvariant(type.ToString()[0]) + type.ToString()[1..], EnglishTitles[type]))).ToArray();

    /// <summary>
    /// A translation that returns the key itself counts as missing, and the English text is used
    /// instead.
    /// </summary>
    public static string Translate(ITranslation translation, string key, string english) =>
        translation.Translate(key) is var text && text != key ? text : english;
}
