/*
 * Works out which managed WeChat accounts a member may capture from, then picks one of them.
 * Resolve builds the list, and SelectPreferred chooses from a list like the one Resolve returns.
 * The two methods share no state.
 */
namespace VeldeNex.Capture.Infrastructure;

public static class CaptureAuthorizationResolver {
    public static IReadOnlyList<AuthorizedWechatAccount> Resolve(
        CaptureMember member,
        IEnumerable<ManagedWechatAccount> accounts) {
        // Only active accounts of the two listed types are kept. The first grant with this
        // member's id (exact match) and CAPTURE in any letter case supplies the role. Accounts
        // with no such grant are dropped, and the rest sort by display name, ordinal.
        return accounts
            .Where(account =>
                (string.Equals(account.AccountType, "PERSONAL_WECHAT", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(account.AccountType, "EMPLOYEE_WORKSPACE", StringComparison.OrdinalIgnoreCase))
                && string.Equals(account.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
            .Select(account => new {
                Account = account,
                Grant = account.Grants.FirstOrDefault(grant =>
                    string.Equals(grant.MemberId, member.Id, StringComparison.Ordinal)
                    && grant.Permissions.Any(permission => string.Equals(
                        permission,
                        "CAPTURE",
                        StringComparison.OrdinalIgnoreCase)))
            })
            .Where(value => value.Grant is not null)
            .Select(value => new AuthorizedWechatAccount(
                value.Account.Id,
                value.Account.DisplayName,
                value.Account.WechatAlias,
                value.Grant!.Role))
            .OrderBy(value => value.DisplayName, StringComparer.Ordinal)
            .ToList();
    }

    public static AuthorizedWechatAccount? SelectPreferred(
        IReadOnlyList<AuthorizedWechatAccount> accounts,
        string? preferredAccountId) {
        ArgumentNullException.ThrowIfNull(accounts);
        if (!string.IsNullOrWhiteSpace(preferredAccountId)) {
            var preferred = accounts.FirstOrDefault(account => string.Equals(
                account.Id,
                preferredAccountId,
                StringComparison.Ordinal));
            if (preferred is not null) {
                return preferred;
            }
        }

        // If the preferred id is blank or not found, a single account is returned; zero or several
        // give null.
        return accounts.Count == 1 ? accounts[0] : null;
    }
}
