/*
 * Adds two pipeline helpers. The first is a conditional branch that rejoins the main pipeline
 * afterwards. The second is forwarded-header handling built from string lists of trusted proxy
 * addresses and networks. The branch helper evaluates its predicate on every request. The proxy
 * helper turns each list entry into ForwardedHeadersOptions, logs every change, and uses a private
 * parser for network text in address/prefix form.
 */
using System;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Hosting
{
    public static class AppBuilderExtensions
    {
        public static IApplicationBuilder UseWhen(this IApplicationBuilder app, Func<HttpContext, bool> condition, Action<IApplicationBuilder> configuration)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (condition == null) throw new ArgumentNullException(nameof(condition));
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));

            // Create and configure the branch builder right away, otherwise
            // we would end up running our branch after any previously configured
            // middleware, regardless of the order in which UseWhen and Use are
            // called.
            var branchBuilder = app.New();
            configuration(branchBuilder);

            // The branch is built once, when the main pipeline composes this middleware. Run(next)
            // makes the branch's last step hand the request on to the rest of the main pipeline,
            // so branched requests still reach later middleware.
            return app.Use(next =>
            {
                branchBuilder.Run(next);
                var branch = branchBuilder.Build();

                return context =>
                {
                    return condition(context) ? branch(context) : next(context);
                };
            });
        }

        public static IApplicationBuilder UseReverseProxy(this IApplicationBuilder app, string[] knownProxies, string[] knownNetworks)
        {
            // Every forwarded header type is processed. RequireHeaderSymmetry set to false accepts
            // forwarded headers that carry differing numbers of entries.
            var options =  new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.All,
                RequireHeaderSymmetry = false
            };

            if (knownProxies != null && knownProxies.Any())
            {
                foreach (var knownProxy in knownProxies)
                {
                    // A "*" entry clears the list, including entries added earlier in this loop,
                    // and ends the loop, so any entries after it are ignored.
                    if (knownProxy == "*")
                    {
                        options.KnownProxies.Clear();
                        ApplicationLog.WriteInfo("Known proxies cleared.");
                        break;
                    }

                    // Unlike a bad network entry, an unparsable proxy address is not skipped:
                    // IPAddress.Parse throws out of pipeline setup.
                    var ipAddress = IPAddress.Parse(knownProxy);
                    options.KnownProxies.Add(ipAddress);
                    ApplicationLog.WriteInfo($"Known proxy '{ipAddress}' added.");
                }
            }

            if (knownNetworks != null && knownNetworks.Any())
            {
                foreach (var knownNetwork in knownNetworks)
                {
                    if (knownNetwork == "*")
                    {
                        options.KnownIPNetworks.Clear();
                        ApplicationLog.WriteInfo("Known networks cleared.");
                        break;
                    }

                    // Invalid network text is logged twice, once with the exception inside
                    // TryParseNetwork and once below, and is then skipped.
                    var network = TryParseNetwork(knownNetwork);
                    if (network != null)
                    {
                        options.KnownIPNetworks.Add(network.Value);
                        ApplicationLog.WriteInfo($"Known network '{network.Value.BaseAddress}/{network.Value.PrefixLength}' added.");
                    }
                    else
                    {
                        ApplicationLog.WriteError("Invalid network format: " + knownNetwork);
                    }
                }
            }

            return app.UseForwardedHeaders(options);
        }

        private static System.Net.IPNetwork? TryParseNetwork(string knownNetwork)
        {
            try
            {
                if (knownNetwork == null)
                {
                    return null;
                }

                var parts = knownNetwork.SplitLast("/");
                var network = new System.Net.IPNetwork(IPAddress.Parse(parts.Item1), Convert.ToInt32(parts.Item2));
                return network;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
