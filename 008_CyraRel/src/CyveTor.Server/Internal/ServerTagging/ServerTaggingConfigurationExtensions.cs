/*
 * Registers ServerTagTimelineService in Autofac as one shared instance that serves itself, the
 * reader and the writer interfaces. It then chains the tagging validation registrations.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.ServerTagging;

using Validation;
using Oblatix.CyveTor.Shared.Tagging;

public static class ServerTaggingConfigurationExtensions
{
    public static ContainerBuilder RegisterServerTagging(this ContainerBuilder builder)
    {
        builder.RegisterType<ServerTagTimelineService>()
            .AsSelf()
            .As<ITagTimelineReader>()
            .As<ITagTimelineWriter>()
            .SingleInstance();
        return builder.RegisterServerTaggingValidation();
    }
}
