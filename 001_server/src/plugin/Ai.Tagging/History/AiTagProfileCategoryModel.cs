/*
 * Immutable record that pairs a category with a productivity label and a duration in seconds,
 * compared by value.
 */
using Oblatix.CyveTor.Shared.Configuration;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Reflection;

using Microsoft.AspNetCore.Components;

using Privero.DocumentLogger;
using Privero.DocumentLogger.Blazor;

using System.Collections.Immutable;

namespace Oblatix.CyveTor.Server.Ai.Tagging.History;

public record AiTagProfileCategoryModel(string Category, string Productivity, int DurationSeconds);
