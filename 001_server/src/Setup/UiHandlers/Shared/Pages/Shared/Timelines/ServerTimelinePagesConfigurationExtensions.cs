/*
 * Registers timeline page services in Autofac: the view helper gets one instance per lifetime
 * scope, and a single properties registry serves both its reader and registry interfaces.
 */
using Autofac;
using Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines.ViewProperties;

namespace Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines;

public static class ServerTimelinePagesConfigurationExtensions
{
	public static ContainerBuilder RegisterServerTimelinePages(this ContainerBuilder builder)
	{
		builder.RegisterType<TimelinesViewHelper>().InstancePerLifetimeScope();
		builder.RegisterType<TimelineViewPropertiesRegistry>().As<ITimelineViewPropertiesReader>()
			.As<ITimelineViewPropertiesRegistry>().SingleInstance();

		return builder;
	}
}
