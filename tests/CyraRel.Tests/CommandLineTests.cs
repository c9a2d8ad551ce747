/*
 * Checks how ServerStartupArguments parses a command line. Switches alone run the server at the
 * console, while a named command reads its own switches and the arguments are rebuilt as one
 * string.
 */
using Oblatix.CyveTor.Server;

namespace CyraRel.Tests;

public class CommandLineTests
{
    [Fact]
    public void Without_a_command_the_server_runs_at_the_console()
    {
        var arguments = new ServerStartupArguments(["-wait", "-f", "json"]);

        Assert.True(arguments.ConsoleHost);
        Assert.True(arguments.Wait);
        Assert.Equal("json", arguments.ConsoleOutputFormat);
    }

    [Fact]
    public void A_command_reads_its_switches()
    {
        var arguments = new ServerStartupArguments(["AddAdmin", "-U", "admin", "-p", "secret word"]);

        Assert.False(new ServerStartupArguments(["install"]).ConsoleHost);
        Assert.True(arguments.ConsoleHost);
        Assert.True(arguments.AddAdmin);
        Assert.Equal("admin", arguments.Username);
        Assert.Equal("secret word", arguments.Password);
        // The rebuilt string puts quotes around the value that contains a space.
        Assert.Equal("AddAdmin -U admin -p \"secret word\"", arguments.Arguments);
    }
}
