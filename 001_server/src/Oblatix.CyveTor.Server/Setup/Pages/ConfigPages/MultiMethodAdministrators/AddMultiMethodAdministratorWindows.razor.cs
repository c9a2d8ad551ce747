/*
 * Setup page at /addMultiMethodAdminWindows for adding a multi-method administrator who signs in
 * with Windows; all its behavior comes from AddMultiMethodAdministratorDirectoryPageBase, and this
 * page only sets PageMethodType.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

[Route("/addMultiMethodAdminWindows")]
public partial class AddMultiMethodAdministratorWindows : AddMultiMethodAdministratorDirectoryPageBase
{
    /// <summary>
    /// This must match the "windows" value that AddMultiMethodAdministratorType maps to its label
    /// and description keys.
    /// </summary>
    protected override string PageMethodType => "windows";
}
