namespace Oblatix.CyveTor.Shared.Security;

/// <summary>
/// Something a user may be allowed to do. Roles grant sets of operations: every user has the basic ones
/// (<see cref="Basic"/>, <see cref="UiBasic"/>), content readers and editors of a team those on the team's content,
/// and administrators all others.
/// </summary>
public sealed class Operation
{
    private static readonly List<Operation> AllOperations = [];

    private Operation(string name)
    {
        Name = name;
        AllOperations.Add(this);
    }

    public string Name { get; }

    public static IReadOnlyList<Operation> All => AllOperations;

    // Every signed-in user
    public static readonly Operation Login = new(nameof(Login));
    public static readonly Operation RemoteAccess = new(nameof(RemoteAccess));

    // Team content
    public static readonly Operation ListUsersAndSummaries = new(nameof(ListUsersAndSummaries));

    // Administration
    public static readonly Operation RemoteAdministration = new(nameof(RemoteAdministration));
    public static readonly Operation Administration = new(nameof(Administration));
    public static readonly Operation Admin = new(nameof(Admin));
    public static readonly Operation UserAdministration = new(nameof(UserAdministration));
    public static readonly Operation CategoriesAdministration = new(nameof(CategoriesAdministration));
    public static readonly Operation PreviewUserTimeOfAbsenceList = new(nameof(PreviewUserTimeOfAbsenceList));
    public static readonly Operation Edit = new(nameof(Edit));
    public static readonly Operation EditUsers = new(nameof(EditUsers));
    public static readonly Operation CreateUsers = new(nameof(CreateUsers));
    public static readonly Operation CreateOrUpdate = new(nameof(CreateOrUpdate));
    public static readonly Operation ServerWrite = new(nameof(ServerWrite));
    public static readonly Operation Write = new(nameof(Write));
    public static readonly Operation Modify = new(nameof(Modify));
    public static readonly Operation Manage = new(nameof(Manage));
    public static readonly Operation CoreUiRead = new(nameof(CoreUiRead));
    public static readonly Operation UserView = new(nameof(UserView));
    public static readonly Operation ManageTeams = new(nameof(ManageTeams));
    public static readonly Operation ManageTeamGroup = new(nameof(ManageTeamGroup));
    public static readonly Operation TeamRefresh = new(nameof(TeamRefresh));
    public static readonly Operation TeamWrite = new(nameof(TeamWrite));
    public static readonly Operation ManageUsers = new(nameof(ManageUsers));
    public static readonly Operation ViewUsers = new(nameof(ViewUsers));
    public static readonly Operation AccountAdministrator = new(nameof(AccountAdministrator));
    public static readonly Operation ConfigureAuthentication = new(nameof(ConfigureAuthentication));
    public static readonly Operation ManageSignInMethods = new(nameof(ManageSignInMethods));
    public static readonly Operation ManageSettings = new(nameof(ManageSettings));
    public static readonly Operation ManageApp = new(nameof(ManageApp));
    public static readonly Operation ChangeGeneralSettings = new(nameof(ChangeGeneralSettings));
    public static readonly Operation ControlApiClients = new(nameof(ControlApiClients));

    /// <summary>
    /// Starting a directory sync of users' profiles.
    /// </summary>
    public static readonly Operation Dav = new(nameof(Dav));

    public static Operation[] Basic { get; } = [Login];

    public static Operation[] UiBasic { get; } = [RemoteAccess];

    public static Operation[] ContentReader { get; } = [ListUsersAndSummaries];

    public static Operation[] ContentEditor { get; } = [ListUsersAndSummaries];

    public static Operation[] ArchivedMembersReadOnly { get; } = [ListUsersAndSummaries];

    public override string ToString() => Name;

    public static class Generic
    {
        public static Operation Edit => Operation.Edit;
    }
}
