/*
 * Registers ASP.NET Core data protection under the application name "CyveTor" and points its key
 * storage at DatabaseSettingsXmlRepository, taken from the Autofac container.
 */
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.DataProtection
{
    [Obfuscation(Feature = "all", Exclude = false, ApplyToMembers = true)]
    internal static class DataProtectionConfigurationExtensions
    {
        public static void AddCyveTorDataProtection(this IServiceCollection services, IContainer container)
        {
            services.AddDataProtection()
                .SetApplicationName("CyveTor")
                .AddKeyManagementOptions(options =>
                {
                    // Keys are written without the framework's own XML encryption, because
                    // DatabaseSettingsXmlRepository encrypts the whole key ring with
                    // EncryptionHelper before saving it.
                    options.XmlEncryptor = new NullXmlEncryptor();
                    // The lambda runs when the key management options are first built, not at
                    // registration, so the container must be able to resolve the repository by
                    // then.
                    options.XmlRepository = container.Resolve<DatabaseSettingsXmlRepository>();
                });
        }
    }
}
