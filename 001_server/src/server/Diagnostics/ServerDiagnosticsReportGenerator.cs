/*
 * Builds the server diagnostics report. It first gets the shared report from the injected
 * generator, then adds a user section read from the user database and the optional directory
 * account-state database. Only the user reads are bounded by a five-second timeout that is linked
 * to the caller's token. If the user section fails, the rest of the report is still returned.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.Diagnostics;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Diagnostics;

public class ServerDiagnosticsReportGenerator
{
	/// <summary>
	/// Applies to both database reads together, because they share one linked token source.
	/// </summary>
	private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);
	private readonly DiagnosticsReportGenerator _diagnosticsReportGenerator;
	private readonly IUserDatabase _userDatabase;
	private readonly DirectoryAccountStateDatabase? _directoryAccountStateDatabase;

	public ServerDiagnosticsReportGenerator(DiagnosticsReportGenerator diagnosticsReportGenerator, IUserDatabase userDatabase, DirectoryAccountStateDatabase? directoryAccountStateDatabase = null)
	{
		_diagnosticsReportGenerator = diagnosticsReportGenerator;
		_userDatabase = userDatabase;
		_directoryAccountStateDatabase = directoryAccountStateDatabase;
	}

	public async Task<ServerDiagnosticsReport> CreateReportAsync(CancellationToken cancellationToken)
	{
		// Built before the users and not under the read timeout, so cancellation here comes only
		// from the caller's token.
		DiagnosticsReport report = await _diagnosticsReportGenerator.CreateReportAsync(cancellationToken).ConfigureAwait(false);

		ServerDiagnosticsReportUser[]? users = await GetUsersAsync(cancellationToken).ConfigureAwait(false);

		return new ServerDiagnosticsReport(
			System: report.System,
			Users: users,
			TimelineEnvironments: report.TimelineEnvironments,
			Timelines: report.Timelines,
			TimelineHistoryEntries: report.TimelineHistoryEntries,
			Reports: report.Reports
		);
	}

	private async Task<ServerDiagnosticsReportUser[]?> GetUsersAsync(CancellationToken cancellationToken)
	{
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(ReadTimeout);

		try
		{
			ServerUser[] users = await _userDatabase.GetAllUsersAsync(timeout.Token).ConfigureAwait(false);

			// With no account-state database the lookup is empty, so every user is built against
			// an empty dictionary.
			DirectoryAccountState[] states = _directoryAccountStateDatabase != null
				? await _directoryAccountStateDatabase.GetAllAsync(timeout.Token).ConfigureAwait(false)
				: [];

			// Keyed by the pair (MethodType, ExternalKey). Two states with the same pair make
			// ToDictionary throw, which lands in the catch and yields null users.
			var statesByIdentity = states.ToDictionary(state => (state.MethodType, state.ExternalKey));

			return users
				.Select(user => ServerDiagnosticsReportUser.Create(user, statesByIdentity))
				.ToArray();
		}
		catch (Exception exception)
		{
			// Any failure, including the timeout or cancellation by the caller, is logged and
			// turned into a null user list rather than failing the report.
			ApplicationLog.WriteError(exception);
			return null;
		}
	}
}
