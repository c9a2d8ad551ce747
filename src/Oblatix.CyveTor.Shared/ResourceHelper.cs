using System.Reflection;

namespace Oblatix.CyveTor.Shared;

public static class ResourceHelper
{
    /// <summary>
    /// Reads an embedded text resource by its full (logical) name, from the given assembly or the main assembly.
    /// </summary>
    public static string GetStringResourceByFullName(string name, Assembly? assembly = null)
    {
        assembly ??= MainAssembly.Current;
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Resource '{name}' not found in assembly '{assembly.GetName().Name}'.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
