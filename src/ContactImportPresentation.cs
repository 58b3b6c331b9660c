/*
 * Maps import-preview rows to display rows sorted by row number. Null text fields become empty
 * strings, and a localized status and reason are chosen from each row's validity and validation
 * code. CanConfirm allows the confirm step only while the preview has at least one valid row, a
 * non-blank token and an expiry still in the future.
 */
namespace VeldeNex.Capture.Infrastructure;

/// <summary>Primary-language import review model. Raw codes stay visible for troubleshooting but are never the first reason presented to the user.</summary>
public sealed record ContactImportDisplayRow(
    int RowNumber,
    string WechatRemark,
    string InternalAlias,
    string Status,
    string ValidationReason,
    string ValidationCode);

public static class ContactImportPreviewPresentation
{
    public static IReadOnlyList<ContactImportDisplayRow> BuildRows(IReadOnlyList<ContactImportRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // OrderBy is a stable sort, so rows that share a row number keep their input order.
        // ToArray materializes the result so that enumerating it again does not repeat the sort.
        return rows.OrderBy(row => row.RowNumber).Select(row => new ContactImportDisplayRow(
            row.RowNumber,
            row.WechatRemark ?? string.Empty,
            row.InternalAlias ?? string.Empty,
            StatusFor(row),
            ReasonFor(row),
            row.ValidationCode ?? string.Empty)).ToArray();
    }

    public static bool CanConfirm(ContactImportPreview preview, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // The expiry check is strict, so a preview whose ExpiresAt equals now cannot be confirmed.
        return preview.ValidCount > 0
            && !string.IsNullOrWhiteSpace(preview.ImportToken)
            && preview.ExpiresAt > now;
    }

    private static string StatusFor(ContactImportRow row)
    {
        // Among invalid rows, only in-file duplicates are labelled as skipped, and every other
        // code, DUPLICATE_EXISTING included, reads as not importable. A valid row marked
        // DUPLICATE_EXISTING is labelled as updating the existing contact.
        if (!row.Valid) return row.ValidationCode == "DUPLICATE_IN_FILE" ? "跳过重复行" : "不可导入";
        return row.ValidationCode == "DUPLICATE_EXISTING" ? "更新已有联系人" : "可导入";
    }

    /// <summary>
    /// Unrecognized codes reach the last arm, which points the user to the raw code column. An
    /// empty or null code yields a generic pass or fail reason, depending on validity.
    /// </summary>
    private static string ReasonFor(ContactImportRow row) => row.ValidationCode switch
    {
        "WECHAT_REMARK_REQUIRED" => "微信备注不能为空，请填写微信中可定位的备注名。",
        "WECHAT_REMARK_TOO_LONG" => "微信备注超过 240 个字符，请缩短后重新导入。",
        "WECHAT_ACCOUNT_MISMATCH" => "文件中的微信账号编码与当前账号不一致，请使用当前账号的模板。",
        "DUPLICATE_IN_FILE" => "同一文件内微信备注重复，此行不会导入。",
        "DUPLICATE_EXISTING" => row.Valid ? "该联系人已存在；确认后更新资料，不会新增重复联系人。" : "该联系人已存在；此行未通过预检，不会导入。",
        "" or null => row.Valid ? "通过预检。" : "未通过预检，服务端未提供具体原因，请检查原文件。",
        _ => row.Valid ? "服务端允许导入；请核对右侧校验代码提示。" : "未通过预检，请根据右侧校验代码检查原文件。"
    };
}
