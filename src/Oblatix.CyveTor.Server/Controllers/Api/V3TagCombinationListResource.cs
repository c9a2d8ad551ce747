using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;

namespace Oblatix.CyveTor.Server.Controllers.Api;

/// <summary>
/// The allowed tag combinations in the API. Clients read everyone's combinations in <see cref="TagCombinations"/>;
/// a posted list may give combinations of some users and teams in <see cref="UserTagCombinationLists"/>.
/// </summary>
public class V3TagCombinationListResource
{
    public string[]? TagCombinations { get; set; }
    public V3UserTagCombinationListResource[]? UserTagCombinationLists { get; set; }
    public V3Link[] Links { get; set; } = [];

    public static V3TagCombinationListResource Create(IUris uris, string[] tagCombinations) => new()
    {
        TagCombinations = tagCombinations,
        Links = [V3Link.Create("self", uris.TagCombinationList())],
    };
}
