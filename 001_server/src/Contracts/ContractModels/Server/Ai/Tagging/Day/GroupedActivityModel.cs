/*
 * Record of one time block: string start and end bounds plus its activity items.
 */
using Oblatix.CyveTor.Shared.Equatable;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

public record GroupedActivityModel(
    string StartTime,
    string EndTime,
    ReadOnlyEquatableList<GroupedActivityItemModel> Items);
