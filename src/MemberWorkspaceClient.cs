/*
 * Two immutable records describe the member's workspace: one WeChat account with its role,
 * permissions and running counts plus a display label, and the member context holding identity,
 * tenant, roles, member-level permissions, summary and the account list.
 */
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

/// <summary>
/// 当前会员的一个微信账号及其累计数据量（联系人数、消息数、最近消息时间）。
/// </summary>
public sealed record WorkspaceWechatAccount(
    string Id,
    string DisplayName,
    string WechatAlias,
    string AccountRole,
    IReadOnlyList<string> Permissions,
    long ContactCount,
    long MessageCount,
    DateTimeOffset? LatestMessageAt)
{
    /// <summary>"示例用户 · demo_alias（boss）"；微信号为空时退化为不带微信号的名称。</summary>
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(WechatAlias)
            ? $"{DisplayName}（{AccountRole}）"
            : $"{DisplayName} · {WechatAlias}（{AccountRole}）";
}

/// <summary>
/// 当前会员的身份与权限。
/// `Permissions` 是会员级权限，能力（Capabilities）由主角色与会员级权限投影得出。
/// </summary>
public sealed record MemberWorkspaceContext(
    string MemberId,
    string DisplayName,
    string TenantId,
    string TenantName,
    string Industry,
    string PrimaryRole,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Permissions,
    bool DeveloperMode,
    WorkspaceSummary Summary,
    IReadOnlyList<WorkspaceWechatAccount> WechatAccounts)
{
    /// <summary>
    /// A new projection is built on every read from PrimaryRole and member-level Permissions only,
    /// so a `with` copy gets its own; per-account permissions in WechatAccounts never feed into it.
    /// </summary>
    public WindowsWorkspaceCapabilities Capabilities => new(PrimaryRole, Permissions);
}
