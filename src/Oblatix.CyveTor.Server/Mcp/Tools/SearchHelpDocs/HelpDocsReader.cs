/*
 * Reads the sections lazily. Markdown files are enumerated recursively in ordinal path order, and
 * each file is read line by line. A heading line with one to three # closes the section collected
 * so far and starts the next one. CreateSection turns the collected text into a section titled
 * from product, article and heading, with a URL anchor built from the heading.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SearchHelpDocs;

/// <summary>
/// Reads help documentation from a folder of markdown articles (one subfolder per product) and splits each article
/// into its heading sections, linked under the documentation site's base URL.
/// </summary>
public static partial class HelpDocsReader
{
    public static IEnumerable<HelpDocsSection> ReadSections(string folder, string baseUrl)
    {
        foreach (var file in Directory.EnumerateFiles(folder, "*.md", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var relativePath = Path.GetRelativePath(folder, file).Replace('\\', '/');
            // The first folder of the relative path names the product, and files at the top of the
            // folder have none.
            var product = relativePath.Contains('/') ? relativePath[..relativePath.IndexOf('/')] : null;
            // Only the ".md" extension is cut off, so "app/start.md" under base "docs/" gives
            // "docs/app/start".
            var articleUrl = baseUrl.TrimEnd('/') + "/" + relativePath[..^3];
            string? article = null;
            string? heading = null;
            var content = new StringBuilder();

            foreach (var line in File.ReadLines(file))
            {
                var match = HeadingRegex().Match(line);
                if (!match.Success)
                {
                    content.AppendLine(line);
                    continue;
                }

                // At a file's first heading the article and heading are still null, so any text
                // before it gets a title made from the product alone.
                if (CreateSection(product, article, heading, content, articleUrl) is { } section)
                {
                    yield return section;
                }

                heading = match.Groups[2].Value.Trim();
                // The article is set once per file: it is the first heading's text if that heading
                // is level one, otherwise the file name.
                article ??= match.Groups[1].Length == 1 ? heading : Path.GetFileNameWithoutExtension(file);
                content.Clear();
            }

            // This closes the last section. A file with no headings becomes one section titled by
            // product and file name.
            if (CreateSection(product, article ?? Path.GetFileNameWithoutExtension(file), heading, content, articleUrl) is { } last)
            {
                yield return last;
            }
        }
    }

    private static HelpDocsSection? CreateSection(string? product, string? article, string? heading, StringBuilder content, string articleUrl)
    {
        // Sections holding only whitespace are dropped.
        var text = content.ToString().Trim();
        if (text.Length == 0)
        {
            return null;
        }

        // A heading equal to the article is not repeated. Product "app", article "Setup" and
        // heading "Install" give "app > Setup > Install".
        var titles = new[] { product, article, heading == article ? null : heading }.OfType<string>();
        var url = heading == null || heading == article ? articleUrl : articleUrl + "#" + Slug(heading);
        return new HelpDocsSection(string.Join(" > ", titles), url, text);
    }

    /// <summary>
    /// "Set Up &amp; Run!" becomes "set up &amp; run!", then "set-up-run-", and finally
    /// "set-up-run" after the trim.
    /// </summary>
    private static string Slug(string heading) =>
        SlugRegex().Replace(heading.ToLowerInvariant(), "-").Trim('-');

    /// <summary>
    /// Group 1 holds the #s and group 2 the heading text; "####" and deeper lines stay in the
    /// content.
    /// </summary>
    [GeneratedRegex(@"^(#{1,3})\s+(.+)$")]
    private static partial Regex HeadingRegex();

    [GeneratedRegex(@"[^a-z0-9]+")]
    private static partial Regex SlugRegex();
}
