/*
 * Converts between legacy XML "text data" and key/value pairs. Reading yields one camel-cased pair
 * per non-empty child element of the root. Writing takes extra values plus an optional
 * related-activity id and notes, and emits a single-line XML element. That element's children have
 * Pascal-cased names, and its root name is built from a schema prefix, the entity type name and
 * "TextData". Only the four schemas in TextDataRootPrefixBySchemaName can be written.
 */
using System.Dynamic;
using System.Xml.Linq;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// This is a lazy iterator, so the XML is parsed and any parse exception is thrown only when
    /// the result is first enumerated, not when the method is called.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData)
    {
        // 65279 is U+FEFF, the byte order mark; a leading one is dropped before the text is handed
        // to XDocument.Parse.
        if (!string.IsNullOrEmpty(textData) && textData[index: 0] == 65279)
            textData = textData[1..];

        XElement xelement = string.IsNullOrEmpty(textData)
                                ? null
                                : XDocument.Parse(textData).Root;
        if (xelement == null)
            yield break;
        foreach (XElement xelement2 in xelement.Elements())
        {
            // Self-closing elements and IsOvernightActivity elements produce no pair.
            if (!xelement2.IsEmpty && !(xelement2.Name.LocalName == "IsOvernightActivity"))
            {
                object obj;
                // RelatedActivityId yields an int only when its text parses as one. Otherwise it
                // falls through to the raw string value, as do all other elements.
                if (xelement2.Name.LocalName == "RelatedActivityId" &&
                    int.TryParse(
                        xelement2.Value,
                        out int num))
                {
                    obj = num;
                }
                else
                {
                    obj = xelement2.Value;
                }
                object value = obj;
                yield return new KeyValuePair<string,
                    object>(
                    xelement2.Name.LocalName.ToCamelCase(),
                    value);
            }
        }
    }

    /// <summary>
    /// Builds activity text data, where relactedActivityId and activityNotes become the
    /// RelatedActivityId and Notes elements.
    /// </summary>
    public static string GetTextDataFromActivity(string schemaName,
                                                 string entityTypeName,
                                                 int? relactedActivityId,
                                                 string activityNotes,
                                                 ExpandoObject other)
    {
        return GetTextData(schemaName,
                           entityTypeName,
                           relactedActivityId,
                           activityNotes,
                           other);
    }

    /// <summary>
    /// Group text data carries only the extra values, with no related-activity id or notes.
    /// </summary>
    public static string GetTextDataFromGroup(string schemaName,
                                              string entityTypeName,
                                              ExpandoObject other)
    {
        return GetTextData(schemaName,
                           entityTypeName,
                           null,
                           null,
                           other);
    }

    private static string GetTextData(string schemaName,
                                      string entityTypeName,
                                      int? relactedActivityId,
                                      string notes,
                                      ExpandoObject other)
    {
        // Returns null when there is nothing to write: no extra values, no related id and no
        // notes.
        if ((other == null || !other.Any<KeyValuePair<string, object>>()) && !relactedActivityId.HasValue &&
            notes == null)
            return null;
        // An unknown schema name returns null here, so the exception in GetTextDataRootPrefix is
        // not reached from this path.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(key: schemaName))
            return null;
        IEnumerable<KeyValuePair<string, object>> array = other ?? Enumerable.Empty<KeyValuePair<string, object>>();
        if (relactedActivityId.HasValue)
        {
            array = array.Append(
                element: new KeyValuePair<string, object>(key: "RelatedActivityId",
                                                          value: relactedActivityId.Value));
        }
        if (notes != null)
        {
            array = array.Append(element: new KeyValuePair<string, object>(key: "Notes",
                                                                           value: notes));
        }
        // Each value becomes an element's content, with the key Pascal-cased as its name; extras
        // come first, then RelatedActivityId, then Notes.
        XElement[] objects = array
                             .Select(
                                 selector: (Func<KeyValuePair<string, object>, XElement>)(keyValuePair =>
                                 {
                                     return new XElement(keyValuePair.Key.ToPascalCase(),
                                                         keyValuePair.Value);
                                 })).ToArray();
        if (!objects.Any())
            return null;
        XName textDataRootName = GetTextDataRootName(schemaName: schemaName,
                                                     entityTypeName: entityTypeName);
        object[] values = objects;
        // DisableFormatting writes the XML on one line with no indentation.
        return new XElement(name: textDataRootName, content: values).ToString(options: SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        // For example, prefix "Tag" with entity type name "Group" gives the root name
        // "TagGroupTextData".
        return GetTextDataRootPrefix(schemaName: schemaName) + entityTypeName + "TextData";
    }

    private static string GetTextDataRootPrefix(string schemaName)
    {
        string valueOrDefault = TextDataRootPrefixBySchemaName.GetValueOrDefault(key: schemaName);
        if (valueOrDefault == null)
            
                throw new InvalidOperationException(
                    "Unknown text data schema name: " +
                    schemaName
                );
        return valueOrDefault;
    }

    /// <summary>
    /// Maps a change-log schema's type name to the prefix used in text-data root element names.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new Dictionary<string,
        string>()
    {
        {
            ChangeLogSchemas.Application.Type.Name,
            "Application"
        },
        {
            ChangeLogSchemas.Document.Type.Name,
            "Document"
        },
        {
            ChangeLogSchemas.ComputerUsage.Type.Name,
            "ComputerUsage"
        },
        {
            ChangeLogSchemas.Tag.Type.Name,
            "Tag"
        }
    };
}
