/*
 * Registers the Azure blob screenshot storage services with Autofac under the provider key
 * "AzureBlob": the storage provider and the copy provider behind their interfaces, plus the
 * mapper, blob service and container they depend on. Each is a single instance shared by
 * everything that resolves it.
 */
using Autofac;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Shared.ScreenshotStorage.AzureBlob.Blob;
using Shared.ScreenshotStorage.AzureBlob.Blob.Container;

namespace Shared.ScreenshotStorage.AzureBlob;

[ScreenshotStorageServiceProvider("AzureBlob")]
public class AzureBlobScreenshotStorageServiceProvider : IScreenshotStorageServiceProvider
{
    public void RegisterServices(ContainerBuilder builder)
    {
        builder.RegisterType<AzureBlobScreenshotStorageProvider>().As<IScreenshotStorageProvider>().SingleInstance();
        builder.RegisterType<AzureBlobScreenshotStorageCopyProvider>().As<IScreenshotStorageCopyProvider>().SingleInstance();
        // Registered as its concrete type and as a single instance, so both providers receive the
        // mapper that EstablishStorageEnvironmentAsync configures.
        builder.RegisterType<AzureBlobScreenshotDirectoryMapper>().SingleInstance();
        builder.RegisterType<AzureBlobService>().SingleInstance();
        builder.RegisterType<ScreenshotCloudBlobContainer>().SingleInstance();
    }
}
