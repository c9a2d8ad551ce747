/*
 * Holds an ApprovedTag as a plain record: Create takes its tag list and its flag for allowing
 * extra tags, and CreateApprovedTag builds a new ApprovedTag from those same two values.
 */
using Autofac;

using Oblatix.CyveTor.Shared.Configuration;
using Oblatix.CyveTor.Shared.Logging.DocumentLogging;
using Oblatix.CyveTor.Shared.Reflection;
using Oblatix.CyveTor.Shared.Tags.Validation;

using System.Collections.Immutable;
using System.Reactive.Linq;

using Privero.DocumentLogger;
using Privero.DocumentLogger.Blazor;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;

public record AiTagRunInputApprovedTag(string[] Tags, bool AllowAdditionalTags)
{
    public static AiTagRunInputApprovedTag Create(ApprovedTag tag) => new(tag.Tags, tag.AllowAdditionalTags);

    public ApprovedTag CreateApprovedTag() => new(Tags, AllowAdditionalTags);
}
