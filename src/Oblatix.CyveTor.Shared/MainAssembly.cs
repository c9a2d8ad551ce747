/*
 * The entry assembly, or this library's assembly where there is none; callers can replace it.
 */
using System.Reflection;

namespace Oblatix.CyveTor.Shared;

public static class MainAssembly
{
    public static Assembly Current { get; set; } = Assembly.GetEntryAssembly() ?? typeof(MainAssembly).Assembly;
}
