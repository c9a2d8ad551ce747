/*
 * Defines a closed set of operations as static singletons that add themselves to a shared list
 * when created, plus fixed arrays grouping them by role. Static initializers run in textual order,
 * so the list must be declared before the first operation, and each array after the operations it
 * holds; an array placed above its members would hold nulls. The class has no equality override,
 * so operations compare by reference. That works because only these static fields ever create
 * instances.
 */
namespace Oblatix.CyveTor.Shared.Security;

/// <summary>
/// Something a user may be allowed to do. Roles grant sets of operations: every user has the basic ones
/// (<see cref="Basic"/>, <see cref="UiBasic"/>), content readers and editors of a team those on the team's content,
/// and administrators all others.
/// </summary>
public sealed class Operation
{
    /// <summary>
    /// The constructor fills this as each field initializer runs. It is declared first so that it
    /// exists when Login is created; otherwise the first Add throws a NullReferenceException.
    /// </summary>
    private static readonly List<Operation> AllOperations = [];

    /// <summary>
    /// Private, so no code outside this class can add an operation or a second instance with the
    /// same name.
    /// </summary>
    private Operation(string name)
    {
        Name = name;
        // Registration order is field order: All begins Login, RemoteAccess, ServerCyveTorAccess
        // and ends with Dav.
        AllOperations.Add(this);
    }

    /// <summary>
    /// Each Name is its own field's name through nameof, so names are unique; for example,
    /// Operation.Edit has the Name "Edit".
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Returns the registration list itself, which is complete once the type's static
    /// initialization has finished.
    /// </summary>
    public static IReadOnlyList<Operation> All => AllOperations;

    // Every signed-in user
    public static readonly Operation Login = new(nameof(Login));
    /// <summary>
    /// Of this group, RemoteAccess, ServerSiteAccess, ReportAccess and AccessReportsContent are in
    /// UiBasic, and the others are in Basic.
    /// </summary>
    public static readonly Operation RemoteAccess = new(nameof(RemoteAccess));
    public static readonly Operation ServerCyveTorAccess = new(nameof(ServerCyveTorAccess));
    public static readonly Operation ServerSiteAccess = new(nameof(ServerSiteAccess));
    public static readonly Operation ReportAccess = new(nameof(ReportAccess));
    public static readonly Operation AccessReportsContent = new(nameof(AccessReportsContent));
    public static readonly Operation AccessTimeline = new(nameof(AccessTimeline));
    public static readonly Operation ManageOwnData = new(nameof(ManageOwnData));
    public static readonly Operation Read = new(nameof(Read));

    // Team content
    public static readonly Operation ListUsersAndSummaries = new(nameof(ListUsersAndSummaries));
    /// <summary>
    /// ViewElsewhere is in ContentReader, so it is also in ContentEditor and
    /// ArchivedMembersReadOnly.
    /// </summary>
    public static readonly Operation ViewElsewhere = new(nameof(ViewElsewhere));
    public static readonly Operation BrowseTeams = new(nameof(BrowseTeams));
    /// <summary>
    /// EditElsewhere and Tag are added only in ContentEditor. ArchivedMembersReadOnly is the
    /// ContentReader array itself, so it lacks them. EditElsewhere also decides whose tags
    /// ServerTagEditingUserHelper offers.
    /// </summary>
    public static readonly Operation EditElsewhere = new(nameof(EditElsewhere));
    public static readonly Operation Tag = new(nameof(Tag));

    // Administration
    public static readonly Operation RemoteAdministration = new(nameof(RemoteAdministration));
    /// <summary>
    /// None of the operations from here down to Dav is in any role array below, but all of them are
    /// still registered in All.
    /// </summary>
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
    /// These are outside the commented groups, yet they are registered like the rest, in this
    /// declaration order.
    /// </summary>
    public static readonly Operation AccessAllTeams = new(nameof(AccessAllTeams));
    public static readonly Operation AccessInvoicingReport = new(nameof(AccessInvoicingReport));
    public static readonly Operation AddMailReport = new(nameof(AddMailReport));
    public static readonly Operation AppSettingsWrite = new(nameof(AppSettingsWrite));
    public static readonly Operation ChangeServerSettings = new(nameof(ChangeServerSettings));
    public static readonly Operation Configure = new(nameof(Configure));
    public static readonly Operation EditDeploymentSettings = new(nameof(EditDeploymentSettings));
    public static readonly Operation EditInvoicingClients = new(nameof(EditInvoicingClients));
    public static readonly Operation EditLeaves = new(nameof(EditLeaves));
    public static readonly Operation EditWorktime = new(nameof(EditWorktime));
    public static readonly Operation EmailReports_SetMailingSettings = new(nameof(EmailReports_SetMailingSettings));
    public static readonly Operation Invoicing = new(nameof(Invoicing));
    public static readonly Operation LeaveApprove = new(nameof(LeaveApprove));
    public static readonly Operation ManagePermissions = new(nameof(ManagePermissions));
    public static readonly Operation ManageServerSettings = new(nameof(ManageServerSettings));
    public static readonly Operation ManageTimelineInGrid = new(nameof(ManageTimelineInGrid));
    public static readonly Operation ModifyingGlobalSettings = new(nameof(ModifyingGlobalSettings));
    public static readonly Operation ReadSetupUi = new(nameof(ReadSetupUi));
    public static readonly Operation ReadTagCombinationListUi = new(nameof(ReadTagCombinationListUi));
    public static readonly Operation SendInvoice = new(nameof(SendInvoice));
    public static readonly Operation Use = new(nameof(Use));
    public static readonly Operation ViewSystemSettings = new(nameof(ViewSystemSettings));

    /// <summary>
    /// Starting a directory sync of users' profiles.
    /// </summary>
    public static readonly Operation Dav = new(nameof(Dav));

    /// <summary>
    /// Signing in, and the trackers' use of the server for the user's own data.
    /// </summary>
    public static Operation[] Basic { get; } = [Login, ServerCyveTorAccess, AccessTimeline, ManageOwnData, Read];

    /// <summary>
    /// The web pages and reports of the user's own data.
    /// </summary>
    public static Operation[] UiBasic { get; } = [RemoteAccess, ServerSiteAccess, ReportAccess, AccessReportsContent];

    /// <summary>
    /// Seeing the content (timelines, summaries) of a team's members.
    /// </summary>
    public static Operation[] ContentReader { get; } = [ListUsersAndSummaries, ViewElsewhere, BrowseTeams];

    /// <summary>
    /// Seeing and changing (tagging) the content of a team's members.
    /// </summary>
    public static Operation[] ContentEditor { get; } = [.. ContentReader, EditElsewhere, Tag];

    /// <summary>
    /// What a team content role gives a member who is archived: reading only.
    /// </summary>
    public static Operation[] ArchivedMembersReadOnly { get; } = ContentReader;

    /// <summary>
    /// Returns the Name, so AssertAuthorized's message reads, for example, "Operation Edit is not
    /// allowed."
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Holds aliases, not new operations: nothing here calls the constructor, so All is unchanged.
    /// </summary>
    public static class Generic
    {
        /// <summary>
        /// Evaluated on each access, but it returns the same instance as Operation.Edit, so a
        /// reference comparison with it succeeds.
        /// </summary>
        public static Operation Edit => Operation.Edit;
    }
}
