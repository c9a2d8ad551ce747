using Autofac;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// A screenshot storage (named by its <see cref="ScreenshotStorageServiceProviderAttribute"/>) that registers its
/// services, such as its <see cref="IScreenshotStorageProvider"/>, where the settings choose it.
/// </summary>
public interface IScreenshotStorageServiceProvider
{
    void RegisterServices(ContainerBuilder builder);
}
