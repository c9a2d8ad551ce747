/*
 * Registers the key-based license provider and its ICivilDateLicenseProvider wrapper with Autofac,
 * each as one shared instance.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Licensing;

internal class LicenseKeyLicenseProviderFactory : Module {
	protected override void Load(ContainerBuilder builder) {
		builder.RegisterType<LicenseKeyLicenseProvider>().SingleInstance();
		builder.RegisterType<LicenseKeyLicenceProviderForCivilTimeSheet>().As<ICivilDateLicenseProvider>().SingleInstance();
	}
}
