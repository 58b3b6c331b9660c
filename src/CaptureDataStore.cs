namespace VeldeNex.Capture.Infrastructure;

/// <summary>
/// A managed-account grant as the client console sees it: who, under what role.
/// </summary>
public sealed record WechatAccountGrant(
    string MemberId,
    string MemberName,
    string Role,
    IReadOnlyList<string> Permissions);

/// <summary>
/// A managed WeChat account with its member grants.
/// </summary>
public sealed record ManagedWechatAccount(
    string Id,
    string AccountType,
    string DisplayName,
    string WechatAlias,
    string ExternalRef,
    string Status,
    string VerificationStatus,
    DateTimeOffset CreatedAt,
    IReadOnlyList<WechatAccountGrant> Grants);

/// <summary>
/// One entry in the account-switcher dropdown: an account the local member can act as,
/// with the role they hold on it.
/// </summary>
public sealed record AuthorizedWechatAccount(
    string Id,
    string DisplayName,
    string WechatAlias,
    string Role)
{
    /// <summary>The label the dropdown shows for this entry.</summary>
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(WechatAlias)
            ? $"{DisplayName}（{Role}）"
            : $"{DisplayName} · {WechatAlias}（{Role}）";
}

/// <summary>
/// Result of ensuring this member has a workspace. <c>Created</c> is false when one already
/// existed.
/// </summary>
public sealed record OwnCaptureWorkspace(string Id, bool Created);

/// <summary>The per-type counts the data overview renders.</summary>
public sealed record WorkspaceSummary(
    long WechatAccountCount,
    long ContactCount,
    long MessageCount,
    long ActiveMemberCount);
