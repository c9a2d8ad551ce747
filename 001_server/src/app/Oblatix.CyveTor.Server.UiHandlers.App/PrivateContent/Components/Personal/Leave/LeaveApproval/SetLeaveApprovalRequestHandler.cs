/*
 * Handles an authenticated UI request that approves or denies one leave entry by id. It parses the
 * request's timestamp and forwards it to the leave service. It reports whether the change went
 * through, turning a database concurrency conflict into Success false rather than an exception.
 */
using System.Data;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave.LeaveApproval;

[UiRequest(UiRequestAccess.Authenticated)]
public record SetLeaveApprovalRequest(
	int Id,
	bool IsApproved,
	string? ApproverNotes,
	string Timestamp) : IRequest<SetLeaveApprovalResponse>;

public record SetLeaveApprovalResponse(bool Success);

public class SetLeaveApprovalRequestHandler(
	LeaveService leaveService) : IRequestHandler<SetLeaveApprovalRequest, SetLeaveApprovalResponse>
{
	public async Task<SetLeaveApprovalResponse> Handle(SetLeaveApprovalRequest request, CancellationToken cancellationToken)
	{
		try
		{
			request.Timestamp.MustNotBeNull("request.Timestamp");
			var timestamp = RandomSequence.Parse(request.Timestamp);

			// Approver notes are only forwarded on denial; an approval ignores them.
			if (request.IsApproved)
			{
				await leaveService.ApproveAsync(request.Id, timestamp, cancellationToken);
			}
			else
			{
				await leaveService.DenyAsync(request.Id, request.ApproverNotes, timestamp, cancellationToken);
			}
		}
		catch (DBConcurrencyException)
		{
			// Only DBConcurrencyException becomes a failed response; any other exception
			// propagates to the caller.
			return new SetLeaveApprovalResponse(false);
		}

		return new SetLeaveApprovalResponse(true);
	}
}
