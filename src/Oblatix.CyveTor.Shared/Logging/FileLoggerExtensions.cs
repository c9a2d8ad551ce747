/*
 * Adds a provider whose loggers all write through the given shared file writer.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Shared.Logging;

public static class FileLoggerExtensions
{
    public static ILoggingBuilder AddFileLogger(this ILoggingBuilder builder, FileLoggerWriter writer) =>
        builder.AddProvider(new FileLoggerProvider(writer));
}
