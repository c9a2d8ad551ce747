/*
 * Registers the cookie validator and the database-backed XML repository in Autofac as single
 * instances, so every resolution returns the same object.
 */
using Autofac;
using Oblatix.CyveTor.Server.Authentication.CyveTor.DataProtection;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

public class CyveTorAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<CookieValidator>().SingleInstance();
        builder.RegisterType<DatabaseSettingsXmlRepository>().SingleInstance();
    }
}
