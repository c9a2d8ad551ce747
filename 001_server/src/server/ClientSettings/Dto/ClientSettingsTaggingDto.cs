/*
 * Carries the tagging settings that clients receive. The value settings are nullable, so each one
 * can be absent; the reference members are left unannotated under the disabled nullable context.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

#nullable disable

public class ClientSettingsTaggingDto
{
	public bool? LoginRequired           { get; set; }
	public int?  ReminderInterval        { get; set; }
	public bool? ShowNotesOnSummary      { get; set; }
	public string[] DefaultLabels        { get; set; }
	public bool? ShowNotesOnRecentTags   { get; set; }
	public int? RecentTagsCount          { get; set; }
	public string _overrideTagConflictStrategy { get; set; }
	public string TagConflictStrategy   { get; set; }
}
