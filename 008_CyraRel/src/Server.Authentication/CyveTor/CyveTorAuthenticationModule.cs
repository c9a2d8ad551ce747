/*
 * Registers the cookie validator and the endpoint response type as single instances shared by all
 * requests.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

public class CyveTorAuthenticationModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<CookieValidator>().SingleInstance();
		builder.RegisterType<AuthenticationEndpointResponse>().SingleInstance();
	}
}
