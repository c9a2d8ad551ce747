namespace Oblatix.CyveTor.Server.Controllers.Api;

/// <summary>
/// Tag combinations for some users and teams only, by their names.
/// </summary>
public class V3UserTagCombinationListResource
{
    public string[] Users { get; set; } = [];
    public string[] TagCombinations { get; set; } = [];
}
