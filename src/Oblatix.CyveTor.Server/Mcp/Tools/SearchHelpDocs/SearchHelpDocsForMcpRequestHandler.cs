/*
 * Turns the query into lower-case keywords and finds the docs folder from a settings snapshot. It
 * reads every section through HelpDocsReader on each request, scores them, and keeps the top ones.
 * All of the work is synchronous, so every answer is wrapped in a completed task. Errors are
 * logged and come back as notes.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mcp.Tools.SearchHelpDocs;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SearchHelpDocs;

/// <summary>
/// Searches the help documentation folder (setting <c>helpDocs.path</c>, <c>HelpDocs</c> beside the program by
/// default) for the query's keywords and returns the 3 best matching sections, linked under <c>helpDocs.baseUrl</c>.
/// A section scores by how often the keywords occur, three times as much in its headings.
/// </summary>
public class SearchHelpDocsForMcpRequestHandler(
    ILogger<SearchHelpDocsForMcpRequestHandler> logger,
    GlobalAppSettings appSettings) : IRequestHandler<SearchHelpDocsForMcpRequest, SearchHelpDocsForMcpResponse>
{
    private const int MaxResults = 3;

    public Task<SearchHelpDocsForMcpResponse> Handle(SearchHelpDocsForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var keywords = request.Query
                .Split([' ', ',', '.', ';', ':', '?', '!', '"', '\''], StringSplitOptions.RemoveEmptyEntries)
                .Where(keyword => keyword.Length > 1)
                .Select(keyword => keyword.ToLowerInvariant())
                .Distinct()
                .ToArray();
            if (keywords.Length == 0)
            {
                throw new ArgumentException("The query has no search terms.");
            }

            var snapshot = appSettings.GetSnapshot();
            // A relative path is resolved against the program's base directory, and an absolute
            // one is used as is.
            var folder = Path.GetFullPath(snapshot.Get<string?>("helpDocs.path") ?? "HelpDocs", AppContext.BaseDirectory);
            if (!Directory.Exists(folder))
            {
                return Task.FromResult(new SearchHelpDocsForMcpResponse(Notes: "No help documentation is installed on this server."));
            }

            // Without a base URL, links start with "/". Sections with equal scores keep their
            // reading order, because OrderByDescending is stable.
            var results = HelpDocsReader.ReadSections(folder, snapshot.Get<string?>("helpDocs.baseUrl") ?? string.Empty)
                .Select(section => (Section: section, Score: Score(section, keywords)))
                .Where(match => match.Score > 0)
                .OrderByDescending(match => match.Score)
                .Take(MaxResults)
                .Select(match => new SearchHelpDocsResult(match.Section.Title, match.Section.Url, match.Section.Content))
                .ToArray();

            return Task.FromResult(new SearchHelpDocsForMcpResponse(
                Notes: results.Length == 0 ? "No documentation section matches the query; try other keywords." : null,
                Results: results));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error searching help docs");
            return Task.FromResult(new SearchHelpDocsForMcpResponse(Notes: ex.Message));
        }
    }

    /// <summary>
    /// Scores add up over the keywords. A keyword found once in the title and twice in the content
    /// scores 3*1+2 = 5.
    /// </summary>
    private static int Score(HelpDocsSection section, string[] keywords) =>
        keywords.Sum(keyword => 3 * Count(section.Title, keyword) + Count(section.Content, keyword));

    private static int Count(string text, string keyword)
    {
        var count = 0;
        // Matches ignore case and may sit inside longer words, so "tag" counts in "tags". The
        // search resumes after each match, so overlaps are not counted: "aa" occurs once in "aaa".
        for (var index = text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase); index >= 0;
             index = text.IndexOf(keyword, index + keyword.Length, StringComparison.OrdinalIgnoreCase))
        {
            count++;
        }

        return count;
    }
}
