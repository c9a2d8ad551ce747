/*
 * Hosts the ASP.NET Core web server and controls its lifecycle. Initialize builds the host once:
 * it chooses HTTP.sys on Windows outside IIS, and otherwise leaves the server to the default
 * builder or to IIS. It also wires in the container, extra controller assemblies, settings and
 * file logging. Start then sets authentication schemes, makes sure a URL reservation exists
 * (running netsh elevated when needed), starts listening and publishes the listening URL into the
 * global settings. Initialize must precede Start, and Stop and Dispose both check the shared
 * _webHost field so repeated calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Hosting
{
    public class AspNetWebListenerWebHost : Web.IWebHost
    {
        /// <summary>
        /// RunNetSh compares against this code to decide whether a failed netsh launch is also
        /// printed to the console.
        /// </summary>
        private const int Win32ErrorCanceledByUser = unchecked((int)0x80004005);

        private readonly ServerStartupArguments _startupArguments;
        private readonly WebHostConfiguration _configuration;
        private readonly Autofac.IContainer _container;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ISettingsScopesAccessor _settingsScopesAccessor;
        private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;

        /// <summary>
        /// Null until Initialize and null again after Dispose. Initialize refuses to run a second
        /// time while it is set.
        /// </summary>
        private Microsoft.AspNetCore.Hosting.IWebHost _webHost;
        /// <summary>
        /// Set only when HTTP.sys was chosen. ConfigureAuthentication uses null here to detect the
        /// IIS or Kestrel case.
        /// </summary>
        private Microsoft.AspNetCore.Server.HttpSys.AuthenticationManager _httpSysAuthentication;
        private ILogger<AspNetWebListenerWebHost> _logger;
        /// <summary>
        /// Makes Stop run only once, even when Dispose calls it again afterwards.
        /// </summary>
        private bool _stopped;

        public string Url { get; private set; }

        public AspNetWebListenerWebHost(ServerStartupArguments startupArguments, WebHostConfiguration configuration, Autofac.IContainer container, GlobalAppSettings globalAppSettings, ISettingsScopesAccessor settingsScopesAccessor, IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader)
        {
            _startupArguments = startupArguments;
            _configuration = configuration;
            _container = container;
            _globalAppSettings = globalAppSettings;
            _settingsScopesAccessor = settingsScopesAccessor;
            _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        }

        /// <summary>
        /// Builds the host without starting it, so Start must follow. The settings scopes accessor,
        /// the container and any extra controller assemblies are placed in shared static state
        /// before Build runs the startup class.
        /// </summary>
        public void Initialize<TStartup>(System.Reflection.Assembly[] additionalControllerAssemblies, Shared.Logging.FileLoggerWriter fileLoggerWriter)
            where TStartup : class
        {
            if (_webHost != null)
            {
                throw new InvalidOperationException("Host already initialized.");
            }

            EncrpytionHelperInitializer.InitializeKey();

            _globalAppSettings.ScopesAccessor = _settingsScopesAccessor;
            Startup.Container = _container;
            if (additionalControllerAssemblies != null)
            {
                additionalControllerAssemblies.Each(Startup.ApplicationParts.Add);
            }

            var webHostBuilder = WebHost.CreateDefaultBuilder(_startupArguments.CommandLineArguments);
            EncrpytionHelperInitializer.InitializeIv();
            var httpSysStarted = false;
            
            // httpSysStarted records the HTTP.sys choice, so its authentication options can be
            // captured after Build. On other platforms, and under IIS, the server chosen by the
            // default builder or IIS applies.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && Shared.HostEnvironment.Type != Shared.HostEnvironmentType.IIS)
            {
                httpSysStarted = true;
                webHostBuilder = webHostBuilder.UseHttpSys(options =>
                {
                    // Automatic authentication must be handled explicitly for each request.
                    options.Authentication.AutomaticAuthentication = false;
                });

                // Falls back to the current working directory when no content root has been
                // configured.
                if (string.IsNullOrEmpty(webHostBuilder.GetSetting(WebHostDefaults.ContentRootKey)))
                {
                    webHostBuilder.UseContentRoot(Directory.GetCurrentDirectory());
                }
            }

            // Automatic authentication is also turned off for both IIS hosting models, matching
            // the HTTP.sys setting above.
            webHostBuilder.ConfigureServices(services =>
            {
                // Applies only when using IIS in-process
                services.Configure<Microsoft.AspNetCore.Builder.IISServerOptions>(options =>
                {
                    // Automatic authentication must be handled explicitly for each request.
                    options.AutomaticAuthentication = false;
                });

                // Applies only when using IIS
                services.Configure<Microsoft.AspNetCore.Builder.IISOptions>(options =>
                {
                    // Automatic authentication must be handled explicitly for each request.
                    options.AutomaticAuthentication = false;
                });
            });

            // Under IIS the listening addresses come from IIS, so no URL is forced here. Start
            // reads them back from the server features instead.
            if (Shared.HostEnvironment.Type != Shared.HostEnvironmentType.IIS)
            {
                webHostBuilder = webHostBuilder
                    .UseUrls(_configuration.ListenUrl);
            }

            // The global settings source is inserted at index 0, so configuration sources added by
            // the default builder, such as appsettings files and environment variables, override
            // it on conflicting keys.
            _webHost = webHostBuilder
                .UseWebRoot(FileServer.ContentFolder)
                .ConfigureAppConfiguration(cb => cb.Sources.Insert(0, 
                    new Shared.AppSettings.ConfigurationSource.GlobalAppSettingsConfigurationSource(
                        _globalAppSettings)))
                .ConfigureLogging((_, loggingBuilder) =>
                {
                    loggingBuilder.AddFileLogger(fileLoggerWriter);
                })
                .UseStartup<TStartup>()
                .Build();

            _logger = _webHost.Services.GetRequiredService<ILogger<AspNetWebListenerWebHost>>();
            if (httpSysStarted)
            {
                // Keeping the HTTP.sys authentication object lets ConfigureAuthentication change
                // its schemes later, at Start, once the effective authentication type is known.
                var hostOptions = _webHost.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<Microsoft.AspNetCore.Server.HttpSys.HttpSysOptions>>().Value;
                _httpSysAuthentication = hostOptions.Authentication;
            }

            Shared.Startup.StartupHandler.OnServicesConfigured(_webHost.Services);
        }

        /// <summary>
        /// When HTTP.sys is used, schemes are enabled only if the effective type is "Windows" or
        /// "MultiMethod"; for any other type they are None. Configured protocol names are parsed
        /// case-insensitively and OR-ed together, and unknown names add nothing.
        /// </summary>
        private void ConfigureAuthentication()
        {
            var effectiveAuthenticationType = _effectiveAuthenticationTypeReader.Value;

            if (_httpSysAuthentication == null)
            {
                var server = Shared.HostEnvironment.Type == Shared.HostEnvironmentType.IIS ? "IIS" : "Kestrel";
                _logger.LogInformation("Authentication configured: {Server}, {AuthenticationType}",
                    server, effectiveAuthenticationType);
                return;
            }

            var supportsNtlm = effectiveAuthenticationType == "Windows" ||
                               effectiveAuthenticationType == "MultiMethod";
            var protocols = _globalAppSettings.GetSnapshotForGlobalScope().AuthenticationProtocols();
            
            // Example: type "Windows" with protocols ["ntlm","Negotiate","xyz"] gives NTLM |
            // Negotiate. An empty list gives None through the Aggregate seed. A null list reaches
            // the ?? fallback and gives NTLM | Negotiate, because | binds tighter than ??.
            _httpSysAuthentication.Schemes = !supportsNtlm
                ? Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.None
                : protocols?.Select(protocol =>
                {
                    return Enum.TryParse(protocol, true, out Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes scheme) 
                        ? scheme : 
                            Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.None;
                })
                .Aggregate(Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.None, (current, next) => current | next)
                ?? Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.NTLM | Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.Negotiate;

            _logger.LogInformation("Authentication configured: HttpSys, {AuthenticationType} [{AuthenticationSchemes}]",
                effectiveAuthenticationType, _httpSysAuthentication.Schemes);
        }

        /// <summary>
        /// Returns whether the server may start listening. IIS needs no reservation, and an
        /// existing reservation is accepted as is. Outside Windows a missing reservation cannot be
        /// added here, so the result is false.
        /// </summary>
        private bool Configure()
        {
            if (Shared.HostEnvironment.Type == Shared.HostEnvironmentType.IIS)
            {
                return true;
            }

            var configurationState = GetHttpConfigurationState();
            if (configurationState == HttpConfigurationState.Registered)
            {
                return true;
            }

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return false;
            }

            var commands = new List<string>();

            if (configurationState == HttpConfigurationState.Conflict)
            {
                commands.Add($"http delete urlacl {(_configuration.Protocol == "https" ? "http" : "https")}://+:{_configuration.PortNumber}/");
            }

            commands.Add($"http add urlacl {_configuration.Protocol}://+:{_configuration.PortNumber}/ user=\"{WindowsIdentity.GetCurrent().Name}\"");

            return RunNetSh(commands);
        }

        private bool RunNetSh(List<string> commands)
        {
            // All commands go into one temporary script passed to netsh -f, so a single elevated
            // process runs them all. The finally block removes the file whatever the outcome.
            var tmp = Path.GetTempFileName();
            File.WriteAllLines(tmp, commands);
            try
            {
                // The "runas" verb requests elevation, and it takes effect only with
                // UseShellExecute set to true.
                var info = new ProcessStartInfo
                {
                    Verb = "runas",
                    Arguments = "-f \"" + tmp + "\"",
                    FileName = "netsh",
                    UseShellExecute = true,
                };

                ConsoleWriter.Info("Updating URL reservation...");
                foreach (var command in commands)
                {
                    ConsoleWriter.Info(command);
                }

                try
                {
                    var process = Process.Start(info);
                    if (process == null)
                    {
                        return false;
                    }
                    // Waiting keeps the script file in place while netsh reads it and makes the
                    // exit code available; exit code 0 is the only success.
                    process.WaitForExit();

                    if (process.ExitCode == 0)
                    {
                        ConsoleWriter.Success("URL reservation update successful.");
                    }
                    else
                    {
                        ConsoleWriter.Error("URL reservation update failed. Exit code: " + process.ExitCode);
                    }

                    return process.ExitCode == 0;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // Every failure is logged, but the exception is printed to the console only
                    // when it is not a Win32Exception carrying Win32ErrorCanceledByUser.
                    if (!(ex is System.ComponentModel.Win32Exception) || ((System.ComponentModel.Win32Exception)ex).ErrorCode != Win32ErrorCanceledByUser)
                    {
                        Console.WriteLine(ex);
                    }

                    ConsoleWriter.Error("URL reservation update failed.");
                    return false;
                }
            }
            finally
            {
                File.Delete(tmp);
            }
        }

        /// <summary>
        /// Requires Initialize to have run. Authentication is set before the reservation check and
        /// before the host starts. A false result from Configure returns without starting the host.
        /// </summary>
        public bool Start()
        {
            ConfigureAuthentication();

            if (!Configure())
            {
                return false;
            }

            _webHost.Start();
            if (Shared.HostEnvironment.Type != Shared.HostEnvironmentType.IIS)
            {
                Url = _configuration.Url;

                ConsoleWriter.Info("Listening on: " + Url);
            }
            else
            {
                // Under IIS the first reported address becomes Url, and every reported address is
                // printed.
                var serverAddressesFeature = _webHost.ServerFeatures.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
                Url = serverAddressesFeature.Addresses.First();
                foreach (var address in serverAddressesFeature.Addresses)
                {
                    ConsoleWriter.Info("Listening on: " + address);
                }
            }

            // Publishes the URL as a read-only "web.listeningUrl" setting, so readers of the
            // global settings can see where the server listens.
            SetListeningUrl(Url);

            return true;
        }

        private void SetListeningUrl(string url)
        {
            _globalAppSettings.AddReadOnlySource(new Shared.AppSettings.MemorySettingsSource(
                new Shared.DynamicSettings().UpdateOrNull("web.listeningUrl", url, _globalAppSettings.Defaults)));
        }

        private HttpListener CreateListener()
        {
            var listener = new HttpListener();
            var hostName = _configuration.HostName == "0.0.0.0" ? "+" : _configuration.HostName;
            listener.Prefixes.Add($"{_configuration.Protocol}://{hostName}:{_configuration.PortNumber}/" + (_configuration.VirtualDir == string.Empty ? string.Empty : _configuration.VirtualDir + "/"));
            return listener;
        }

        /// <summary>
        /// Does nothing before Initialize, after Dispose or on a second call. Otherwise it blocks
        /// until the host has stopped.
        /// </summary>
        public void Stop(string reason)
        {
            if (_webHost == null || _stopped)
            {
                return;
            }

            ApplicationLog.WriteInfo($"{reason}. Stopping server...");
            _stopped = true;

            _webHost.StopAsync().GetAwaiter().GetResult();
            ConsoleWriter.Info("Stopped listening: " + Url);
        }

        public void Dispose()
        {
            if (_webHost == null)
            {
                return;
            }

            // _webHost is cleared before the host is disposed, so a repeated Dispose returns at
            // the null check above.
            Stop("Host disposed");

            var webHost = _webHost;
            _webHost = null;

            webHost.Dispose();
        }

        /// <summary>
        /// Checks if the web listener has been configured on the machine. Only for Windows.
        /// </summary>
        /// <returns>The registration state of the listener URL.</returns>
        private HttpConfigurationState GetHttpConfigurationState()
        {
            // The probe starts and stops a throwaway listener on the configured prefix, and the
            // using block disposes it on every path.
            using (var listener = CreateListener())
            {
                try
                {
                    listener.Start();
                    listener.Stop();
                    return HttpConfigurationState.Registered;
                }
                catch (HttpListenerException ex)
                {
                    // Error code 5 maps to NotRegistered and 183 maps to Conflict. Any other
                    // listener error propagates out through Configure and Start.
                    if (ex.ErrorCode == 5)
                    {
                        return HttpConfigurationState.NotRegistered;
                    }

                    if (ex.ErrorCode == 183)
                    {
                        return HttpConfigurationState.Conflict;
                    }

                    throw;
                }
            }
        }
    }
}
