/*
 * Registers UI handler services in the Autofac container and returns the same builder so
 * registrations can be chained.
 */
using Autofac;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers;

public static class UiHandlerConfigurationExtensions
{
	public static ContainerBuilder RegisterUiHandlers(this ContainerBuilder builder)
	{
		// Private UI handler requests

		builder.RegisterType<CategoriesRequestSourceDataReader>().SingleInstance();
		// These singletons share one instance across all requests, so they must not keep
		// per-request state.
		builder.RegisterType<ProductivityRequestSourceDataReader>().SingleInstance();

		// Private shared components

		builder.RegisterType<ProductivityAndCategoriesTopGroupsService>().SingleInstance();
		// Registered without a lifetime, so Autofac's default applies and each resolve creates a
		// new provider, unlike the singletons around it.
		builder.RegisterType<UserPickerUsersAndTeamsProvider>().AsSelf();

		// Private request components

		builder.RegisterType<EmailReportModelFactory>().SingleInstance();

		return builder;
	}

}
