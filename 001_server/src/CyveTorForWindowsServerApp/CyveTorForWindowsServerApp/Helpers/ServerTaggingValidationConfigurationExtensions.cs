/*
 * Registers the approved-tags types with Autofac, keeping both caches as single instances so their
 * entries survive across lifetime scopes.
 */
using Autofac;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.ServerTagging.Validation;

public static class ServerTaggingValidationConfigurationExtensions
{
    public static ContainerBuilder RegisterServerTaggingValidation(this ContainerBuilder builder)
    {
        // The service is per scope, but it only holds the shared caches, so every scope sees the
        // same cached data.
        builder.RegisterType<ApprovedTagsService>().InstancePerLifetimeScope();
        builder.RegisterType<ApprovedTagsContainerCache>().SingleInstance();
        builder.RegisterType<ApprovedTagsCache>().SingleInstance();
        return builder;
    }
}
