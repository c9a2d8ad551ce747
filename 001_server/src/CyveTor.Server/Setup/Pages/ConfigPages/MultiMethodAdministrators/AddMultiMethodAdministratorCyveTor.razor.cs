/*
 * Adds an administrator by password in multi-method setup. It gives the base page the method type
 * "password", uses the email as username, and defines validity and how the fields are reset.
 */
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

[Route("/addMultiMethodAdminCyveTor")]
public partial class AddMultiMethodAdministratorCyveTor : AddMultiMethodAdministratorPageBase
{
    public string Email;
    public string Password;
    public string ConfirmPassword;
    
    protected override string PageMethodType => "password";
    protected override string FormUsername => Email;
    protected override string FormPassword => Password;

    /// <summary>
    /// Valid only when all three fields are non-empty and the confirmation matches exactly, so "a1"
    /// against "A1" fails.
    /// </summary>
    protected override bool IsFormValid()
    {
        return
            !string.IsNullOrEmpty(Email) &&
            !string.IsNullOrEmpty(Password) &&
            !string.IsNullOrEmpty(ConfirmPassword) &&
            Password == ConfirmPassword;
    }

    protected override void ClearForm()
    {
        Email = null;
        Password = null;
        ConfirmPassword = null;
    }
}
