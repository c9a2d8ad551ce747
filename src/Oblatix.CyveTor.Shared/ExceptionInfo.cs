namespace Oblatix.CyveTor.Shared;

/// <summary>
/// What an exception tells a person: its message, followed by those of the exceptions that caused it.
/// </summary>
public record ExceptionInfo(string Message)
{
    public static ExceptionInfo? Create(Exception? exception)
    {
        if (exception == null)
        {
            return null;
        }

        var messages = new List<string>();
        for (var current = exception; current != null; current = current.InnerException)
        {
            messages.Add(current.Message);
        }

        return new ExceptionInfo(string.Join(" ---> ", messages.Distinct()));
    }
}
