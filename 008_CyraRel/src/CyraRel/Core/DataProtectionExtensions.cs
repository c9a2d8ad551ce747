/*
 * Registers ASP.NET Core data protection under the application name "CyveTor", keeping keys in the
 * XmlDataProtectionRepository resolved from the Autofac container and writing them with
 * NullXmlEncryptor, which stores key XML unencrypted.
 */
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Core
{
    internal static class DataProtectionExtensions
    {
        public static void AddDataProtection(this IServiceCollection services, IContainer container)
        {
            // Apps sharing this application name and key store can unprotect each other's
            // payloads.
            services.AddDataProtection()
                .SetApplicationName("CyveTor")
                .AddKeyManagementOptions(options =>
                {
                    options.XmlEncryptor = new NullXmlEncryptor();
                    options.XmlRepository = container.Resolve<XmlDataProtectionRepository>();
                });
        }
    }
}
