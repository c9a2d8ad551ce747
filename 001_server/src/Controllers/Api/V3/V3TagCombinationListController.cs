/*
 * Reads and replaces the caller's tag combination list at api/tagCombinationList, version 3, for
 * authenticated users. Both actions pass their input to TagCombinationListControllerHelper and
 * return its action result unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

[Route("api/tagCombinationList")]
[Authorize]
public class V3TagCombinationListController : Controller
{
    private readonly TagCombinationListControllerHelper _combinationListControllerHelper;

    public V3TagCombinationListController(
        TagCombinationListControllerHelper combinationListControllerHelper)
    {
        _combinationListControllerHelper = combinationListControllerHelper;
    }
     
    [HttpGet]
    [ApiVersion(3)]
    public async Task<IActionResult> Get(bool? getAll, CancellationToken cancellationToken)
    {
        // getAll is forwarded as is, null included, along with the HttpContext; how each value is
        // handled is up to the helper.
        var result = await _combinationListControllerHelper.GetTagCombinationListAsync(getAll, HttpContext, cancellationToken);
        return result;
    }

    [HttpPost]
    [ApiVersion(3)]
    public async Task<IActionResult> Post([FromBody] V3TagCombinationListResource tagCombinationList)
    {
        // The posted body goes to the helper with no null check in this controller.
        var result = await _combinationListControllerHelper.SetTagCombinationListAsync(tagCombinationList);
        return result;    
    }
}
