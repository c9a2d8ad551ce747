/*
 * Registers the timeline services with Autofac. Most are created once per lifetime scope, while
 * the legacy timeline database, the real-time change log index provider and the auto-tag timeline
 * writer are single instances shared across all scopes.
 */
using Autofac;

using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Server.Timelines
{
    public class TimelinesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ServerTagEditingUserHelper>().As<ICacheThings>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<ServerTagEditingUserIdValidator>().As<ITagEditingUserIdValidator>().InstancePerLifetimeScope();
            builder.RegisterType<DeviceOrderReader>().InstancePerLifetimeScope();
            // A single instance keeps one legacy cache for the whole container; it is also exposed
            // as IDocumentDatabase, whose Configure sets up the LegacyTimeline document mapping.
            builder.RegisterType<Legacy.LegacyTimelineDatabase>().As<IDocumentDatabase>()
                                                            .AsSelf().SingleInstance();
            builder.RegisterType<ChangeLogs.Indexes.RealTime.ServerRealTimeChangeLogIndexProvider>()
                                                            .As<IRealTimeChangeLogIndexProvider>().SingleInstance();
            builder.RegisterType<ServerTimelineReader>().As<ITimelineReader>().InstancePerLifetimeScope();
            // AsSelf is needed because ServerTimelineReader takes the concrete
            // ServerTimelineAuthorizationReader rather than the interface.
            builder.RegisterType<ServerTimelineAuthorizationReader>().As<ITimelineAuthorizationReader>()
                   .AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<ServerAutoTagTimelineWriter>().As<IAutoTagTimelineWriter>().AsSelf().SingleInstance();
        }
    }
}
