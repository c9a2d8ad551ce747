/*
 * Builds a path under the process's current working directory. Path.Combine returns a rooted
 * argument unchanged.
 */
namespace Oblatix.CyveTor.Server.Setup.Pages.Exit;

public static class SetupDirectoryService
{
    public static string CombinePathWithCurrentDirectory(string path) =>
        Path.Combine(
            Directory.GetCurrentDirectory(),
            path);
}
