using Oblatix.CyveTor.Shared.Runtime;

namespace Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// Makes a request a UI request (<c>POST ui-api/requests/{name}</c>), with the access it needs (administrators where
/// none is given) and, optionally, the deployments that have it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAttribute() : this(UiRequestAccess.Administration)
    {
    }

    public UiRequestAttribute(UiRequestAccess access)
    {
        Access = access;
    }

    public UiRequestAttribute(UiRequestAccess access, DeploymentLocation location) : this(access)
    {
        Location = location;
    }

    public UiRequestAccess Access { get; }

    public DeploymentLocation? Location { get; }

    public bool ExistsOn(DeploymentLocation location) => Location == null || (Location.Value & location) != 0;
}
