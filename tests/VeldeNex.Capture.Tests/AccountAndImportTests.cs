/*
 * Checks three sets of account and import rules. The first is which WeChat accounts a member may
 * capture from. The second is how an import preview's rows are labelled and when the preview may
 * be confirmed. The third is how account labels and member capabilities are formed.
 */
using VeldeNex.Capture.Infrastructure;

namespace VeldeNex.Capture.Tests;

public class AccountAndImportTests
{
    private static readonly CaptureMember Member = new("m1", "张三", "t1", "租户", ["OPERATOR"]);

    /// <summary>
    /// The defaults describe an active personal account granting CAPTURE to member m1, so each row
    /// in the resolver test differs from a kept account in one field.
    /// </summary>
    private static ManagedWechatAccount Account(string id, string name, string type = "PERSONAL_WECHAT",
        string status = "ACTIVE", string memberId = "m1", string permission = "CAPTURE") =>
        new(id, type, name, "alias-" + id, "ext", status, "VERIFIED", DateTimeOffset.UnixEpoch,
            [new WechatAccountGrant(memberId, "张三", "operator", [permission])]);

    [Fact]
    public void Resolve_keeps_active_capture_grants_ordered_by_name()
    {
        // Of six accounts only a and b survive: x has type GROUP_BOT, y is DISABLED, z grants
        // another member and w grants only VIEW. The result is sorted by name, Alpha before Beta,
        // and takes its role from the grant.
        var accounts = CaptureAuthorizationResolver.Resolve(Member,
        [
            Account("b", "Beta", type: "EMPLOYEE_WORKSPACE"),
            Account("a", "Alpha"),
            Account("x", "丙", type: "GROUP_BOT"),
            Account("y", "丁", status: "DISABLED"),
            Account("z", "戊", memberId: "other"),
            Account("w", "己", permission: "VIEW"),
        ]);

        Assert.Equal(["a", "b"], accounts.Select(account => account.Id));
        Assert.Equal("operator", accounts[0].Role);
        // A preferred id that exists is chosen. A missing one gives null among several accounts,
        // but gives the sole account when only one is left.
        Assert.Equal("b", CaptureAuthorizationResolver.SelectPreferred(accounts, "b")!.Id);
        Assert.Null(CaptureAuthorizationResolver.SelectPreferred(accounts, "missing"));
        Assert.Equal("a", CaptureAuthorizationResolver.SelectPreferred(accounts.Take(1).ToList(), "missing")!.Id);
    }

    [Fact]
    public void Import_preview_rows_and_confirmation()
    {
        var now = DateTimeOffset.UnixEpoch.AddDays(1);
        ContactImportRow Row(int number, bool valid, string code) => new(number, "备注" + number, "", "", "", "", valid, code);
        var preview = new ContactImportPreview("token", "wx", "a.xlsx", 3, 2, 1, 1, now.AddMinutes(5),
            [Row(3, false, "DUPLICATE_IN_FILE"), Row(1, true, ""), Row(2, true, "DUPLICATE_EXISTING")]);

        // Rows arrive out of order and come back sorted by row number. A valid row with no code
        // imports, a valid DUPLICATE_EXISTING row updates a contact, and an invalid in-file
        // duplicate is skipped with its reason.
        var rows = ContactImportPreviewPresentation.BuildRows(preview.Rows);

        Assert.Equal([1, 2, 3], rows.Select(row => row.RowNumber));
        Assert.Equal(["可导入", "更新已有联系人", "跳过重复行"], rows.Select(row => row.Status));
        Assert.Equal("同一文件内微信备注重复，此行不会导入。", rows[2].ValidationReason);
        Assert.True(ContactImportPreviewPresentation.CanConfirm(preview, now));
        // The preview expires five minutes after now, and confirmation is already refused at that
        // exact instant. A zero ValidCount or a whitespace token also blocks it.
        Assert.False(ContactImportPreviewPresentation.CanConfirm(preview, now.AddMinutes(5)));
        Assert.False(ContactImportPreviewPresentation.CanConfirm(preview with { ValidCount = 0 }, now));
        Assert.False(ContactImportPreviewPresentation.CanConfirm(preview with { ImportToken = " " }, now));
    }

    [Fact]
    public void Account_labels_and_member_capabilities()
    {
        // The label joins name and alias with a middle dot and adds the role in full-width
        // brackets. A blank or empty alias drops the dot and alias.
        Assert.Equal("甲 · wx_a（boss）", new AuthorizedWechatAccount("a", "甲", "wx_a", "boss").DisplayLabel);
        Assert.Equal("甲（boss）", new AuthorizedWechatAccount("a", "甲", " ", "boss").DisplayLabel);
        var workspace = new WorkspaceWechatAccount("a", "乙", "wx_b", "staff", [], 1, 2, null);
        Assert.Equal("乙 · wx_b（staff）", workspace.DisplayLabel);
        Assert.Equal("乙（staff）", (workspace with { WechatAlias = "" }).DisplayLabel);

        var context = new MemberWorkspaceContext("m1", "张三", "t1", "租户", "零售", "OWNER", ["OWNER"], ["EXPORT"], false,
            new WorkspaceSummary(1, 2, 3, 4), [workspace]);
        // The capabilities come from the context's primary role and its permissions list.
        Assert.Equal("OWNER", context.Capabilities.PrimaryRole);
        Assert.Equal(["EXPORT"], context.Capabilities.Permissions);
    }
}
