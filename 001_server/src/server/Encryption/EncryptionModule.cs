/*
 * Registers PluginEncryption in the Autofac container as IE, with one shared instance per
 * container.
 */
using System.Reflection;
using Autofac;

namespace Oblatix.CyveTor.Server.Encryption;

[Obfuscation(ApplyToMembers = true, Exclude = false)]
class EncryptionModule : Autofac.Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<PluginEncryption>().As<IE>().SingleInstance();
	}
}
