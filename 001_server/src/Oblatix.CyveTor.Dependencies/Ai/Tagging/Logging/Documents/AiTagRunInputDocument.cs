/*
 * Positional record bundling one run's RunId, UserId, Day, Prompt and array of Calls.
 */
using System;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;

public record AiTagRunInputDocument (
    string RunId,
    int UserId,
    DateOnly Day,
    AiTagRunInputPrompt Prompt,
    AiTagRunInputCall[] Calls)
{
}
