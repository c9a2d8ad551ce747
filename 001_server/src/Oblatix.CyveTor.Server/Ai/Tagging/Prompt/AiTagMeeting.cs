/*
 * Immutable record holding a meeting's start time, end time and title.
 */
namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

public record AiTagMeeting(
    DateTime StartTime,
    DateTime EndTime,
    string Title);
