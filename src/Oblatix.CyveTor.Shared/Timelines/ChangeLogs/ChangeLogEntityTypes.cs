namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// The entity types of the Group and GroupList change logs and their fields: folders hold groups (tags,
/// applications …), group lists combine groups (tag combinations), activities give a group or group list a time
/// interval; a tag activity with the status "Draft" is a proposal to confirm or reject.
/// </summary>
public static class ChangeLogEntityTypes
{
    public const string Folder = "folder";
    public const string Group = "group";
    public const string GroupList = "groupList";
    public const string Activity = "activity";

    public const string NameField = "name";
    public const string GroupIdField = "groupId";
    public const string GroupIdsField = "groupIds";
    public const string GroupListIdField = "groupListId";
    public const string NotesField = "notes";
    public const string IsActiveField = "isActive";
    public const string StatusField = "status";
}
