/*
 * Returns a fixed markdown text describing the auto tag settings JSON, its fields and the auto tag
 * tools; nothing is read or stored.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools.GetAutoTagsDocs;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAutoTagsDocs;

/// <summary>
/// Gives the markdown documentation of the auto tag settings format that the other auto tag tools read and write.
/// </summary>
public class GetAutoTagsDocsForMcpRequestHandler : IRequestHandler<GetAutoTagsDocsForMcpRequest, GetAutoTagsDocsForMcpResponse>
{
    /// <summary>
    /// This is a raw string literal, so the indentation up to the closing quotes is removed from
    /// every line, and the inner code fence and table pipes are kept as written. Nothing here is
    /// derived from the code it describes. A change to a field or to a tool's behavior therefore
    /// has to be made in this text as well.
    /// </summary>
    private const string Documentation = """
        # Auto tag settings

        A user's auto tag settings are one JSON object, kept with the user's auto tag timeline (the server makes one
        when settings are first saved). The trackers read them, tag activities by them and publish the tags they make
        in that timeline; the auto tags can then be transferred to the user's tags.

        ```json
        {
          "autoTags": [
            {
              "id": "1b0c7f52-5f0e-4a57-9a52-1d0d5c0f3c11",
              "name": "Client A, Design",
              "notes": "Design work for client A",
              "isBillable": true,
              "color": "#4caf50",
              "applyToTheseAutoTags": [],
              "isEnabled": true,
              "rules": [],
              "createdUtc": "2026-03-10T08:00:00Z"
            }
          ]
        }
        ```

        ## autoTags

        The auto tags, in the order they apply. Each has:

        | field | meaning |
        |---|---|
        | `id` | Unique id; the key of the save and delete auto tag tools. Generated where missing. |
        | `name` | The tags the auto tag gives, separated by `, `. Required; each tag as the tag list allows it. |
        | `notes` | Notes put on the tags made. |
        | `isBillable` | Whether the time is billable. Default `false`. |
        | `color` | Color such as `#4caf50`. |
        | `autoTagType` | What the rules look at, as the trackers name it. Kept as given. |
        | `applyTo` | What the auto tag applies to, as the trackers name it. Kept as given. |
        | `applyToTheseAutoTags` | Names of other auto tags this one applies to. When an auto tag is renamed or deleted, these names follow it (or are dropped), unless another auto tag keeps the name. |
        | `isEnabled` | Whether the auto tag is used. Default `true`. |
        | `rules` | The rules, JSON objects that the trackers evaluate. Kept as given. |
        | `createdUtc` | When the auto tag was created (UTC). Generated where missing. |

        ## Global settings

        Every other property of the object is a global setting of the user's auto tags. They are kept as they are;
        only an import replaces them.

        ## Tools

        - get auto tags: the auto tags, by id or OData filter (rules cannot be filtered).
        - save auto tag: replaces the auto tag with the id, or adds one sent without an id at the end. Send the whole auto tag.
        - delete auto tag: removes the auto tag with the id.
        - export auto tag settings: the whole JSON object as a string.
        - import auto tag settings: replaces the whole JSON object; give it in the format that export returns.
        """;

    /// <summary>
    /// Completes at once with the constant; the request and the token are not used.
    /// </summary>
    public Task<GetAutoTagsDocsForMcpResponse> Handle(GetAutoTagsDocsForMcpRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(new GetAutoTagsDocsForMcpResponse(Documentation: Documentation));
}
