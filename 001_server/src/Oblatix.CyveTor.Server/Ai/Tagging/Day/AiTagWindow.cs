using System;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

/// <summary>
/// Represents a single time window used as an input for AI tagging.
/// A window corresponds to a contiguous interval of user activity
/// (application, web site, document, etc.).
/// </summary>
public record AiTagWindow(
	DateTime StartTime,
	DateTime EndTime,
	string ApplicationName,
	string ApplicationGroupKey,
	string? Title,
	string? DocumentGroupName,
	string? DocumentGroupKey,
	string? DocumentName,
	bool IsWebSite,
	string? GitRepository,
	string? GitBranch,
	string VirtualDesktop,
	string Workplace,
	string? Category = null,
	string? Productivity = null)
{
	/// <summary>
	/// Duration of the window.
	/// </summary>
	public TimeSpan Duration => EndTime - StartTime;
}
