using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Timelines;

public static class ChangeLogSchemaHelper
{
	public static ChangeLogSchema? Get
	(
		string? name,
		Version? version,
		string? baseName,
		Version? baseVersion
	)
	{
		if (name is null)
		{
			return null;
		}

		var matchingSchema =
			AllNonBase.FirstOrDefault
			(
				st =>
					st.Type.Name == name
					&& st.Type.Version == (version ?? DefaultSchemaVersion)
			);
		if (matchingSchema is null)
		{
			var requestedBase =
				baseName is null
					? DefaultBaseSchema
					: AllBase.FirstOrDefault
					(
						st =>
							st.Type.Name == baseName
							&& st.Type.Version == (baseVersion ?? DefaultSchemaVersion)
					);
			// An unmatched base name or version yields null, not the default base.
			if (requestedBase is not null)
			{
				matchingSchema =
					requestedBase.CreateInherited(name, version ?? DefaultSchemaVersion);
			}
		}
		return matchingSchema;
	}

	private static readonly ChangeLogSchema[] AllBase =
	[
		ChangeLogSchemas.Group,
		ChangeLogSchemas.GroupList,
	];

	private static readonly ChangeLogSchema[] AllNonBase =
	[
		ChangeLogSchemas.Application,
		ChangeLogSchemas.Document,
		ChangeLogSchemas.ComputerUsage,
		ChangeLogSchemas.Tag,
	];

	private static readonly Version DefaultSchemaVersion = new(1, 0, 0, 0);

	private static readonly ChangeLogSchema DefaultBaseSchema =
		ChangeLogSchemas.Group;
}
