/*
 * Registers ServerTagTimelineService once per lifetime scope, under its own type and as both
 * timeline reader and writer, so all three resolve to one instance within a scope. It then adds
 * the tagging validation registrations.
 */
using Autofac;
using Oblatix.CyveTor.Server.ServerTagging.Validation;
using Oblatix.CyveTor.Shared.Tagging;

namespace Oblatix.CyveTor.Server.ServerTagging
{
    public static class ServerTaggingConfigurationExtensions
    {
        public static ContainerBuilder RegisterServerTagging(this ContainerBuilder builder)
        {
            builder.RegisterType<ServerTagTimelineService>().AsSelf().As<ITagTimelineReader>().As<ITagTimelineWriter>().InstancePerLifetimeScope();
            return builder.RegisterServerTaggingValidation();
        }
    }
}
