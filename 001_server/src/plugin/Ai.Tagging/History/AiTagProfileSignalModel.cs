/*
 * Immutable record that pairs a signal name with a duration in seconds; two instances with equal
 * fields compare equal.
 */
using Oblatix.CyveTor.Shared.Configuration;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Reflection;

using Microsoft.AspNetCore.Components;

using Privero.DocumentLogger;
using Privero.DocumentLogger.Blazor;

namespace Oblatix.CyveTor.Server.Ai.Tagging.History;

public record AiTagProfileSignalModel(string Name, int DurationSeconds);
