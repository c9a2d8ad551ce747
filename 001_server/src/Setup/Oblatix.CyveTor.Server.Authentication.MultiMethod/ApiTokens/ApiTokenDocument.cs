/*
 * Stored form of an ApiToken with conversions both ways. The creator's integer Id is kept as an
 * invariant-culture string and parsed back on read.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public record ApiTokenDocument(
  string? Id,
  string? ValueHash,
  int UserId,
  string Name,
  ApiTokenCreatedByDocument CreatedBy,
  DateTime CreatedUtcTime,
  DateTime? ExpiresUtcTime,
  RandomSequence? Timestamp,
  DateTime UpdatedUtcTime) {
  public static ApiTokenDocument Create(ApiToken token) =>
    new(token.Id, token.ValueHash, token.UserId, token.Name, new(token.CreatedBy.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), token.CreatedBy.Name),
      token.CreatedUtcTime, token.ExpiresUtcTime, token.Timestamp, token.UpdatedUtcTime);

  /// <summary>
  /// SpecifyKind marks each time as UTC without shifting its value, so returned tokens carry UTC
  /// kind whatever kind the store produced.
  /// </summary>
  public ApiToken CreateApiToken() =>
    new(Id, ValueHash,
      UserId,
      Name,
      new(int.Parse(CreatedBy.Id, System.Globalization.CultureInfo.InvariantCulture), CreatedBy.Name),
      DateTime.SpecifyKind(CreatedUtcTime, DateTimeKind.Utc),
      ExpiresUtcTime is null ? null : DateTime.SpecifyKind(ExpiresUtcTime.Value, DateTimeKind.Utc),
      Timestamp,
      DateTime.SpecifyKind(UpdatedUtcTime, DateTimeKind.Utc));
}
