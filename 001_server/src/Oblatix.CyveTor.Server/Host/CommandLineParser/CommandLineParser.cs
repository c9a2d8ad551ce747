/*
 * Splits a process argument array into a command word and a case-insensitive map of recognized
 * switches. The first argument is always the command. Later arguments are matched against a fixed
 * set of switches: some take the following argument as their value, and some are bare flags stored
 * with an empty string. Unrecognized arguments are skipped, and CommandLineParserResult carries
 * the command and the map to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Host.CommandLineParser
{
    public class CommandLineParser
    {
        /// <summary>
        /// Each getter returns a new instance, so Parse matches switches by name, not by reference.
        /// </summary>
        public static CommandLineParameter NoAdminParam
        {
            get { return new CommandLineParameter("-noadmin", false); }
        }

        public static CommandLineParameter UsernameParam
        {
            get { return new CommandLineParameter("-u", true); }
        }

        public static CommandLineParameter PasswordParam
        {
            get { return new CommandLineParameter("-p", true); }
        }

        public static CommandLineParameter WaitParam
        {
            get { return new CommandLineParameter("-wait", false); }
        }

        public static CommandLineParameter ConsoleOutputParam
        {
            get { return new CommandLineParameter("-f", true); }
        }

        public static CommandLineParameter PortParam
        {
            get { return new CommandLineParameter("-port", true); }
        }

        public static CommandLineParameter MsiUpgradeParam
        {
            get { return new CommandLineParameter("-msiupgrade", false); }
        }

        public static CommandLineParameter PublicUrlParam
        {
            get { return new CommandLineParameter("-publicurl", false); }
        }

        /// <summary>
        /// Parse looks switches up only in this array, so a switch property missing from it is
        /// never recognized.
        /// </summary>
        private static readonly CommandLineParameter[] Parameters =
        {
            UsernameParam, PasswordParam, WaitParam, ConsoleOutputParam, 
            NoAdminParam, PortParam, MsiUpgradeParam, PublicUrlParam,
        };

        public static CommandLineParserResult Parse(string[] args)
        {
            // An empty array yields null rather than a result, so callers must check for null
            // before reading Command.
            if (args.Length < 1)
            {
                return null;
            }

            var command = args[0];
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (var i = 1; i < args.Length; i++)
            {
                var param = Parameters.FirstOrDefault(x => x.Name.Equals(args[i], StringComparison.OrdinalIgnoreCase));
                if (param != null)
                {
                    var paramValue = (string)null;
                    if (param.HasValue)
                    {
                        // The next argument is taken as the value whatever it looks like, so "-u
                        // -p" stores "-p" as the value of -u. A value switch in the last position
                        // gets no value and is not stored.
                        if (args.Length > ++i)
                        {
                            paramValue = args[i];
                        }
                    }
                    else
                    {
                        paramValue = string.Empty;
                    }

                    // Keys are lower-cased and the first occurrence wins. Example:
                    // ["start","-U","x","-wait","-U","y"] gives command "start" with
                    // {"-u":"x","-wait":""}.
                    if (paramValue != null && !result.ContainsKey(param.Name.ToLower()))
                    {
                        result.Add(param.Name.ToLower(), paramValue);
                    }
                }
            }

            return new CommandLineParserResult(command, result);
        }
    }

    public class CommandLineParserResult
    {
        public string Command { get; }
        public Dictionary<string, string> Parameters { get; }

        public CommandLineParserResult(string command, Dictionary<string, string> parameters)
        {
            Command = command;
            Parameters = parameters;
        }
    }
}
