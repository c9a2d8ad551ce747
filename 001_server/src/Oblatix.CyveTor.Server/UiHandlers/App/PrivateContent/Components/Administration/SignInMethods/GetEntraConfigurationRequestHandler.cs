/*
 * Declares the administration-only UI request for reading the Entra sign-in configuration,
 * answered with a GetEntraConfigurationResponse.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

[UiRequest(UiRequestAccess.Administration)]
public record GetEntraConfigurationRequest : IRequest<GetEntraConfigurationResponse>;
