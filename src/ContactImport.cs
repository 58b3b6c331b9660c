/*
 * Immutable data records for directory contacts and for a contact-import preview, where each
 * preview holds summary counts plus a list of per-row results.
 */
namespace VeldeNex.Capture.Infrastructure;

/// <summary>
/// DirectoryEnabled and LatestMessageAt are nullable, so code reading them must treat a missing
/// value as its own case, distinct from false or a set time.
/// </summary>
public sealed record DirectoryContact(
    string Id,
    string MerchantAccountId,
    string CustomerId,
    string ClientContactKey,
    string ConversationType,
    string DisplayName,
    string InternalAlias,
    string BusinessNote,
    bool? DirectoryEnabled,
    string AvatarHash,
    string BindingStatus,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    long MessageCount,
    string LatestMessage,
    DateTimeOffset? LatestMessageAt,
    string PurchaseIntent);

/// <summary>
/// Invalid rows keep their RowNumber, raw text fields, Valid flag and ValidationCode.
/// </summary>
public sealed record ContactImportRow(
    int RowNumber,
    string WechatRemark,
    string InternalAlias,
    string Mobile,
    string Tags,
    string BusinessNote,
    bool Valid,
    string ValidationCode);

/// <summary>
/// The counts are separate fields, not derived from Rows, so whoever builds a preview must keep
/// them consistent with the list.
/// </summary>
public sealed record ContactImportPreview(
    string ImportToken,
    string WechatAccountId,
    string FileName,
    int RowCount,
    int ValidCount,
    int InvalidCount,
    int DuplicateCount,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<ContactImportRow> Rows);
