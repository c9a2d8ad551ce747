using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts;

public partial class ExitLayout : LayoutComponentBase
{
}
