/*
 * Directory contact binding data, with enabled and newly-created flags.
 */
namespace VeldeNex.Capture.Infrastructure;

public sealed record DirectoryContactResult(
    string BindingId,
    string WechatAccountId,
    string WechatRemark,
    string InternalAlias,
    string BusinessNote,
    bool Enabled,
    bool Created);
