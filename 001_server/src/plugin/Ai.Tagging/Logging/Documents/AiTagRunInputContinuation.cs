/*
 * Turns an AiTagContinuation into flat fields for logging: the interval bounds plus the tag's
 * name, notes, start, end and draft flag.
 */
using Autofac;

using Oblatix.CyveTor.Server.Ai.Tagging.Day;
using Oblatix.CyveTor.Server.Ai.Tagging.Prompt;
using Oblatix.CyveTor.Shared.Configuration;
using Oblatix.CyveTor.Shared.Logging.DocumentLogging;
using Oblatix.CyveTor.Shared.Reflection;

using System.Collections.Immutable;
using System.Reactive.Linq;

using Privero.DocumentLogger;
using Privero.DocumentLogger.Blazor;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;

public record AiTagRunInputContinuation(DateTime Start, DateTime End, string Tag, string? Notes, DateTime TagStart, DateTime TagEnd, bool TagIsDraft)
{
    /// <summary>
    /// Spreads the nested Interval and TagInterval into one flat record; the arguments go in the
    /// constructor's parameter order.
    /// </summary>
    public static AiTagRunInputContinuation Create(AiTagContinuation continuation)
        => new(continuation.Interval.Start, continuation.Interval.End, continuation.Tag.Tag, continuation.Tag.Notes, continuation.Tag.StartTime, continuation.Tag.EndTime, continuation.Tag.IsDraft);

    /// <summary>
    /// Works the other way from Create: builds an Interval from Start and End and a TagInterval
    /// from the remaining fields.
    /// </summary>
    public AiTagContinuation CreateContinuation() => new(new Interval(Start, End), new TagInterval(Tag, Notes, TagStart, TagEnd, TagIsDraft));
}
