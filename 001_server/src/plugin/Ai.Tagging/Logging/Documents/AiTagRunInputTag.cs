/*
 * Small record that pairs a tag identifier with the tag text; two instances with the same values
 * compare equal.
 */
using Autofac;

using Oblatix.CyveTor.Shared.Configuration;
using Oblatix.CyveTor.Shared.Logging.DocumentLogging;
using Oblatix.CyveTor.Shared.Reflection;

using System.Collections.Immutable;
using System.Reactive.Linq;

using Privero.DocumentLogger;
using Privero.DocumentLogger.Blazor;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;

public record AiTagRunInputTag(string Id, string Tag);
