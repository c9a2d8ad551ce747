using Oblatix.CyveTor.Server.Host.CommandLineParser;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// The command line of CyraRel: <c>CyraRel [command] [switches]</c>. Without a command (or with <c>consolehost</c>)
/// the server runs at the console, as it does with <c>addadmin -u NAME -p PASSWORD</c> (which adds the administrator
/// at start); <c>initdb</c> runs the startup services up to the database initialization and exits. Other commands:
/// <c>setup</c>, <c>install</c>, <c>uninstall</c>, <c>start</c>, <c>stop</c>, <c>service</c> (run as the Windows service).
/// Switches: <c>-wait</c>, <c>-f json</c> (console output format).
/// </summary>
public class ServerStartupArguments
{
    public ServerStartupArguments(string[] args)
    {
        CommandLineArguments = args;
        Arguments = string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));

        // A switch in the first place means there is no command.
        var parsed = CommandLineParser.Parse(args.Length > 0 && args[0].StartsWith('-') ? [string.Empty, .. args] : args);
        var command = string.IsNullOrEmpty(parsed?.Command) ? null : parsed.Command.ToLowerInvariant();
        var parameters = parsed?.Parameters ?? [];

        ConsoleHost = command is null or "consolehost" or "initdb" or "addadmin";
        Setup = command == "setup";
        Service = command == "service";
        Install = command == "install";
        Uninstall = command == "uninstall";
        Start = command == "start";
        Stop = command == "stop";
        AddAdmin = command == "addadmin";
        InitDb = command == "initdb";
        Username = parameters.GetValueOrDefault("-u");
        Password = parameters.GetValueOrDefault("-p");
        Wait = parameters.ContainsKey("-wait");
        ConsoleOutputFormat = parameters.GetValueOrDefault("-f");
    }

    /// <summary>
    /// The arguments as given.
    /// </summary>
    public string[] CommandLineArguments { get; }

    /// <summary>
    /// The arguments as one command line.
    /// </summary>
    public string Arguments { get; }

    public bool ConsoleHost { get; }
    public bool Setup { get; }
    public bool Service { get; }
    public bool Install { get; }
    public bool Uninstall { get; }
    public bool Start { get; }
    public bool Stop { get; }
    public bool AddAdmin { get; }
    public bool InitDb { get; }
    public string? Username { get; }
    public string? Password { get; }
    public bool Wait { get; }
    public string? ConsoleOutputFormat { get; }

    /// <summary>
    /// Whether requests may name their user in a Test-User header; no switch turns it on.
    /// </summary>
    public bool TestMode => false;
}
