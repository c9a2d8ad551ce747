namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// What a user wants to do with a timeline, by level: see it, tag it, change it, manage it, delete it. The names
/// callers use for the same level share its value.
/// </summary>
public enum TimelineAccessType
{
    View = 0,
    Download = View,
    Normal = View,
    Read = View,
    User = View,
    Tag = 1,
    EditGlobalTag = Tag,
    Modify = 2,
    Modification = Modify,
    Update = Modify,
    Write = Modify,
    ApplyTag = Modify,
    Invite = Modify,
    Edit = 3,
    ReadWrite = Edit,
    Full = Edit,
    ViewChangeLogs = Edit,
    Delete = 4
}
