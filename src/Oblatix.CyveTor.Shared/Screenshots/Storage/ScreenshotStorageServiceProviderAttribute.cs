namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// Names the screenshot storage an <see cref="IScreenshotStorageServiceProvider"/> provides, as the setting
/// <c>screenshots.storageProviderName</c> names it.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ScreenshotStorageServiceProviderAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
