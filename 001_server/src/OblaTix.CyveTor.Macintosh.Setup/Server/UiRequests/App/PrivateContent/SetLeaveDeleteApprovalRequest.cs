/*
 * Handles an authenticated UI request that approves or denies deletion of a leave entry. The
 * request timestamp is parsed with RandomSequence.Parse, and IsDeleteApproved then picks either
 * ApproveDeleteAsync or DenyDeleteAsync on LeaveService.
 */
using System.Data;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave.LeaveApproval
{
    [UiRequest(UiRequestAccess.Authenticated)]
    public record SetLeaveDeleteApprovalRequest(int Id, bool IsDeleteApproved, string? ApproverNotes, string Timestamp) : IRequest<SetLeaveDeleteApprovalResponse>;

    public record SetLeaveDeleteApprovalResponse(bool Success);

    public class SetLeaveDeleteApprovalRequestHandler(LeaveOfAbsence.LeaveService _leaveService) : IRequestHandler<SetLeaveDeleteApprovalRequest, SetLeaveDeleteApprovalResponse>
    {
        public async Task<SetLeaveDeleteApprovalResponse> Handle(SetLeaveDeleteApprovalRequest request, CancellationToken cancellationToken)
        {
            try
            {
                // Parsing sits inside the try, but only DBConcurrencyException is caught, so a
                // parse failure reaches the caller as an exception.
                var timestamp = RandomSequence.Parse(request.Timestamp);

                if (request.IsDeleteApproved)
                {
                    await _leaveService.ApproveDeleteAsync(request.Id, timestamp, cancellationToken);
                }
                else
                {
                    // Approver notes are passed only when the deletion is denied; on approval they
                    // are ignored.
                    await _leaveService.DenyDeleteAsync(request.Id, request.ApproverNotes, timestamp, cancellationToken);
                }
            }
            catch (DBConcurrencyException)
            {
                // A concurrency conflict from either service call becomes Success false instead of
                // an exception.
                return new SetLeaveDeleteApprovalResponse(false);
            }
            return new SetLeaveDeleteApprovalResponse(true);
        }
    }
}
