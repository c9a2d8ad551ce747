namespace Oblatix.CyveTor.Shared.SystemInformation;

/// <summary>
/// What a client says of itself (application, version, device …): values by camel-case name, from the
/// <c>CyveTor-Env-*</c> request headers.
/// </summary>
public class SystemEnvironment : Dictionary<string, string?>
{
    public SystemEnvironment() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    public string? EnvironmentId => Value("environmentId");

    public string? ApplicationName => Value("applicationName");

    public string? ApplicationVersion => Value("applicationVersion");

    public string? DeviceSystemName => Value("deviceSystemName");

    public string? OperatingSystemName => Value("operatingSystemName");

    public string? DeviceAddress
    {
        get => Value("deviceAddress");
        set => this["deviceAddress"] = value;
    }

    private string? Value(string key) => TryGetValue(key, out var value) ? value : null;
}
