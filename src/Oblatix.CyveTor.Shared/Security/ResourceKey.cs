namespace Oblatix.CyveTor.Shared.Security;

/// <summary>
/// What a role is granted on: the server, or one team. Written as <c>Type:Id</c>.
/// </summary>
public sealed record ResourceKey(ResourceType Type, string Id)
{
    public static ResourceKey Server { get; } = new(ResourceType.Server, string.Empty);

    public static ResourceKey Team(int teamId) => new(ResourceType.Team, teamId.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public string Format() => $"{Type}:{Id}";

    public static ResourceKey Parse(string value)
    {
        var parts = value.Split(':', 2);
        return new ResourceKey(Enum.Parse<ResourceType>(parts[0]), parts.Length > 1 ? parts[1] : string.Empty);
    }
}
