/*
 * Token data stored by AuthTokenDatabase, which keys it by Id, looks it up by ReferenceId, indexes
 * it by AuthorizationId and groups it by OwnerId. Timestamp is kept in document metadata, not the
 * serialized body.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthToken
{
    public string? Id { get; set; }
    public string? ApplicationId { get; set; }
    public string? AuthorizationId { get; set; }
    public string? ReferenceId { get; set; }
    public string? Subject { get; set; }
    public string? OwnerId { get; set; }
    public DateTime? CreationDate { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string? Payload { get; set; }
    public string? Properties { get; set; }
    public DateTime? RedemptionDate { get; set; }
    public string? ReplacementId { get; set; }
    public bool? Superseded { get; set; }
    public string? Status { get; set; }
    public string? Type { get; set; }
    public RandomSequence? Timestamp { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
}
