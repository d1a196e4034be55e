/*
 * Builds the Excel workbooks used to import documents and reads them back. WriteSheet lays out a
 * protected sheet with a hidden technical-name row, an optional merged band row, a label row with
 * hover notes, and the data rows. AddList, AddListRule and WriteJournalBalance add hidden list
 * ranges, dropdown validation and formula columns to that sheet. WriteMarker records the layout
 * and binding on a very hidden sheet, and ReadMarker decodes it on upload. ReadSingle and
 * ReadHeaderLines use the technical names as the contract to regroup data rows into ParsedDocument
 * objects by import id, so the row positions used for writing and reading must stay in step.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Excel layout for marketing-document input and result files.
///
/// SINGLE:
/// row 1 technical column name; row 2 grouped headers; row 3 human-readable labels;
/// row 4 one visible data row per line item. A per-document import id repeats on
/// every line. Repeated header values are accepted only when exactly identical.
///
/// HEADER_LINES:
/// sheet Header: one technical row, one human-readable row, one document per row.
/// sheet Lines: one technical row, one human-readable row, many item rows. Lines
/// join to Header by the same import id.
/// </summary>
public static class DocumentWorkbook
{
  /// <summary>
  /// ReadMarker finds the marker sheet by this exact name, and WriteMarker adds it, so a workbook
  /// can hold only one of them.
  /// </summary>
  public const string MarkerSheet = "__Template";
  /// <summary>
  /// AddList appends one column per list to this hidden sheet, and Arrange moves it to the last tab
  /// position.
  /// </summary>
  public const string ListsSheet = "__Lists";
  /// <summary>
  /// The value in A1 of the marker sheet. ReadMarker reads the nine-cell marker row only when A1
  /// equals one of these two; any other value is treated as the older JSON binding with the
  /// HEADER_LINES layout.
  /// </summary>
  public const string SingleMarker = "SAPADDONS_MARKETING_TEMPLATE_V3_SINGLE";
  public const string TwoSheetMarker = "SAPADDONS_MARKETING_TEMPLATE_V4_TWO";
  /// <summary>
  /// Layout names are stored in D1. WriteMarker writes SingleMarker only for SINGLE; every other
  /// layout value gets TwoSheetMarker.
  /// </summary>
  public const string SingleLayout = "SINGLE";
  public const string HeaderLinesLayout = "HEADER_LINES";

  public const string DataSheetName = "Dữ liệu";
  /// <summary>
  /// ReadLayout requires exactly one column with this technical name on every sheet it reads,
  /// compared case-insensitively.
  /// </summary>
  public const string ImportIdField = "ImportId";
  public const string ImportIdLabel = "Số thứ tự chứng từ";
  /// <summary>
  /// In the single layout, technical names with this prefix are line fields. ReadSingle strips the
  /// prefix, so "DocumentLines[0].Quantity" is stored in the line dictionary as "Quantity".
  /// </summary>
  public const string LinePrefix = "DocumentLines[0].";
  // Three header bands: technical names, group/source bands, labels.
  public const int TechnicalRow = 1;
  /// <summary>
  /// The single layout stacks technical names (row 1), merged group bands (row 2) and labels (row
  /// 3); data starts at row 4, where WriteJournalBalance also starts its formulas.
  /// </summary>
  public const int SingleBandRow = 2;
  public const int SingleCaptionRow = 3;
  public const int SingleDataRow = 4;
  /// <summary>
  /// The two-sheet layout has no band row, so labels sit directly under the technical row and data
  /// starts one row higher.
  /// </summary>
  public const int TwoSheetCaptionRow = 2;
  public const int TwoSheetDataRow = 3;
  /// <summary>
  /// Legacy header/lines files have labels on row 1 and technical names on row 2. ReadHeaderLines
  /// passes these rows when its legacy flag is set.
  /// </summary>
  public const int LegacyTechnicalRow = 2;
  public const int LegacyDataRow = 3;

  // System columns written to result files and accepted again on upload.
  public const string StatusField = "__Status";
  public const string MessageField = "__Message";
  public const string DocNumField = "__DocNum";
  public const string DocEntryField = "__DocEntry";
  public const string DetailField = "__Detail";
  public const string DraftEntryField = "__DraftEntry";
  /// <summary>
  /// TakeSystem walks these fields in this order, and each caption is the label shown for that
  /// result column. Every field starts with "__", so IsSystemField matches all of them.
  /// </summary>
  public static readonly (string Field, string Caption)[] SystemColumns = new[]
  {
    (StatusField, "Kết quả"),
    (MessageField, "Thông báo lỗi"),
    ("__DocNum", "DocNum"),
    ("__DocEntry", "DocEntry"),
    ("__DraftEntry", "Số nháp chờ duyệt"),
    ("__Detail", "Chi tiết kỹ thuật"),
  };

  // Result-grid text for each outcome.
  public const string TextCreated = "Đã tạo";
  public const string TextCreatedDraft = "Đã tạo nháp";
  public const string TextFailed = "Lỗi";
  public const string TextUnknown = "Chưa xác định";
  public const string TextNotImported = "Chưa import";
  public const string TextSkipped = "Bỏ qua";
  /// <summary>
  /// WriteSheet compares row statuses with these texts to choose the tint of the link and system
  /// cells.
  /// </summary>
  public const string TextPending = "Chờ duyệt";

  // Field-note wording shared between the blank template and the prefilled
  // continuation file (one source of truth per rule).
  public const string DateNote =
    "Gõ dạng năm-tháng-ngày, ví dụ 2026-10-13, hoặc nhập ngày như bình thường trên Excel. "
      + "Nhập xong ô phải hiện 2026-10-13; nếu hiện 13/10/2026 thì gõ lại.";

  public const string NumberNote =
    "Chỉ nhập số, không kèm đơn vị hay ký hiệu (đ, VND, %). Nhập đúng thì số nằm sát bên phải ô.";

  public const string PercentNote = "Nhập số phần trăm, ví dụ 10 nghĩa là 10%. Không gõ dấu %.";

  public const string ListGuide =
    "Cột có danh sách (bấm vào ô sẽ thấy mũi tên): mỗi mục ghi \"mã – tên\". "
    + "Chọn trong danh sách, hoặc chỉ gõ mã (mã tài khoản, mã kho, số chi nhánh…); ứng dụng tự nhận. "
    + "Excel Microsoft 365 lọc danh sách khi bạn gõ vài chữ của mã hoặc tên; bản Excel cũ hơn không lọc được, "
    + "hãy tra mã ở sheet ReferenceValues (bấm nút lọc ở hàng đầu rồi gõ chữ cần tìm). "
    + "Danh sách mở ra rộng bằng cột: kéo rộng cột nếu muốn đọc đủ tên. "
    + "Ô tô màu cam: giá trị không có trong danh sách, kiểm tra lại.";

  public const string NoteGuide =
    "Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú.";

  public const string JournalLinkNote =
    "Các dòng của cùng một bút toán dùng chung số này, ví dụ BT-0001. Số này dùng để gom dòng và đối chiếu kết quả, không gửi vào SAP.";

  public const string AccountPaymentLinkNote =
    "Các dòng tài khoản của cùng một phiếu dùng chung số này, ví dụ PC-0001. Số này dùng để gom dòng và đối chiếu kết quả, không gửi vào SAP.";

  // Cột __Balance trên sheet dòng bút toán: Excel tự tính Debit − Credit trong từng
  // bút toán.
  public const string JournalBalanceField = "__Balance";
  /// <summary>
  /// Like the balance column, this field is listed in ComputedFields, so ReadRows ignores its cells
  /// on upload.
  /// </summary>
  public const string PaymentTotalField = "__PaymentTotal";
  private const string JournalBalanceNote =
    "Excel tự tính tổng Debit trừ tổng Credit của bút toán (tiền hạch toán). "
      + "Phải bằng 0; khác 0 thì ô tô đỏ. Dòng chỉ có ngoại tệ (FC) không được tính ở đây: ứng dụng kiểm tra khi nạp file.";
  public const int JournalFormulaRows = 2000;

  public const string PaymentLinkNote =
    "Mỗi dòng là một phiếu, mỗi phiếu một số riêng (không trùng). Có thể dùng số phiếu của bạn, ví dụ PT-0001. "
      + "Số này dùng để đối chiếu kết quả, không gửi vào SAP.";

  /// <summary>
  /// The vertical offset WriteSheet applies to each note box inside its anchor row.
  /// </summary>
  private const double NoteRowOffset = 2;

  public const string LongListNote =
    "Gõ mã. Bảng liên kết của trường này có nhiều mã nên ô không có danh sách chọn; ứng dụng kiểm tra mã khi tải file lên.";

  private const string UnknownFill = "#FED7AA";
  private const string UnknownFont = "#9A3412";

  /// <summary>
  /// WriteSheet prefixes this mark to the caption of every locked column.
  /// </summary>
  public const string LockMark = "🔒 ";
  public const string LockedNote =
    "Thông tin lấy từ chứng từ nguồn, không thể thay đổi khi tạo chứng từ dựa trên chứng từ này.";
  /// <summary>
  /// The body fill of locked columns; the darker second shade is used on rows marked as alternate.
  /// </summary>
  private const string LockedFill = "#E5E7EB";
  private const string LockedAltFill = "#D7DBE1";

  /// <summary>
  /// Maps internal status codes to result-grid text. "CREATED" with draft set gives
  /// TextCreatedDraft, while "SKIPPED_CREATED" gives TextCreated whatever the draft flag. Any code
  /// not listed, including an empty one, falls to TextNotImported.
  /// </summary>
  public static string StatusText(string status, bool draft = false)
  {
    return status switch
    {
      "CREATED" => draft ? TextCreatedDraft : TextCreated,
      "SKIPPED_CREATED" => TextCreated,
      "FAILED" => TextFailed,
      "UNKNOWN" or "SKIPPED_UNKNOWN" => TextUnknown,
      "SKIPPED_PENDING" or "PENDING_APPROVAL" => TextPending,
      "SKIPPED_EMPTY" => TextSkipped,
      _ => TextNotImported,
    };
  }

  /// <summary>True when the (possibly Vietnamese) text means the SAP create outcome
  /// is unknown.</summary>
  public static bool IsUnknownText(string? text)
  {
    // Null counts as empty text, so it never matches. Both the display text and the raw code are
    // accepted, ignoring case and surrounding spaces.
    var trimmed = (text ?? "").Trim();
    return trimmed.Equals(TextUnknown, StringComparison.OrdinalIgnoreCase)
      || trimmed.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase);
  }

  public static bool IsPendingText(string? text)
  {
    // Uses the same matching as IsUnknownText: the pending display text or the raw
    // PENDING_APPROVAL code.
    var trimmed = (text ?? "").Trim();
    return trimmed.Equals(TextPending, StringComparison.OrdinalIgnoreCase)
      || trimmed.Equals("PENDING_APPROVAL", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>Skip outcome that preserves a previous success.</summary>
  public static string PreviousSkip(string docEntry, string draftEntry, string status)
  {
    // The order of the checks decides precedence: a DocEntry wins over a draft entry or a pending
    // status. For example, docEntry "15" with a pending status gives SKIPPED_CREATED. An empty
    // result means there is no earlier outcome to keep.
    if (docEntry.Length > 0)
      return "SKIPPED_CREATED";
    if (draftEntry.Length > 0 || IsPendingText(status))
      return "SKIPPED_PENDING";
    return IsUnknownText(status) ? "SKIPPED_UNKNOWN" : "";
  }

  public static bool IsSystemField(string field)
  {
    // Bare "DocNum" and "DocEntry" headers also count as system columns, and SystemKey maps them
    // onto the "__" keys.
    return field.StartsWith("__", StringComparison.Ordinal)
      || field.Equals("DocNum", StringComparison.OrdinalIgnoreCase)
      || field.Equals("DocEntry", StringComparison.OrdinalIgnoreCase);
  }

  private static string SystemKey(string field)
  {
    // ReadRows stores values under this key. Because of that, ReadLayout treats a sheet with both
    // "DocEntry" and "__DocEntry" columns as having a duplicate.
    if (field.Equals("DocNum", StringComparison.OrdinalIgnoreCase))
      return DocNumField;
    return field.Equals("DocEntry", StringComparison.OrdinalIgnoreCase) ? DocEntryField : field;
  }

  public static string GroupOf(string field, bool lineSheet = false)
  {
    // The import id is checked before the system test, so it always lands in LINK.
    if (field.Equals(ImportIdField, StringComparison.OrdinalIgnoreCase))
      return "LINK";
    if (IsSystemField(field))
      return "SYSTEM";
    // On a Lines sheet every ordinary field is a line field. The prefix test only matters for the
    // single layout.
    return lineSheet || field.StartsWith(LinePrefix, StringComparison.Ordinal) ? "LINE" : "HEADER";
  }

  /// <summary>
  /// Overrides band titles by group for some document types. A group missing from the map, or a
  /// null result, makes WriteSheet fall back to the GroupStyle title.
  /// </summary>
  public static IReadOnlyDictionary<string, string>? BandTitles(string documentType)
  {
    if (MarketingDocumentTypes.IsPartnerPayment(documentType))
      return new Dictionary<string, string>
      {
        ["LINK"] = "SỐ PHIẾU",
        ["HEADER"] = "THÔNG TIN PHIẾU · mỗi dòng là một phiếu",
      };
    if (MarketingDocumentTypes.IsAccountPayment(documentType))
      return new Dictionary<string, string>
      {
        ["LINK"] = "SỐ PHIẾU",
        ["HEADER"] = "THÔNG TIN PHIẾU · điền ở dòng đầu của mỗi phiếu; các dòng sau để trống hoặc điền giống hệt đều được",
        ["LINE"] = "DÒNG TÀI KHOẢN · mỗi dòng một tài khoản",
      };
    if (MarketingDocumentTypes.IsJournal(documentType))
      return new Dictionary<string, string>
      {
        ["LINK"] = "SỐ BÚT TOÁN",
        ["HEADER"] = "THÔNG TIN BÚT TOÁN · điền ở dòng đầu của mỗi bút toán; các dòng sau để trống hoặc điền giống hệt đều được",
        ["LINE"] = "DÒNG BÚT TOÁN · mỗi dòng một tài khoản hoặc một đối tác",
        ["CALC"] = "KIỂM TRA · Excel tự tính",
      };
    return null;
  }

  /// <summary>The Excel-calculated balance column, when the sheet has both Debit and Credit.</summary>
  public static SheetColumn? JournalBalanceColumn(IReadOnlyList<SheetColumn> columns)
  {
    // Returns a column only when both journal amount columns exist. WriteJournalBalance later
    // finds this column by its field name, not by its position.
    if (
      !columns.Any(c => c.Field == "DocumentLines[0].Debit")
      || !columns.Any(c => c.Field == "DocumentLines[0].Credit")
    )
      return null;
    return new SheetColumn(JournalBalanceField, "Lệch Nợ – Có", "CALC", "Edm.Double", JournalBalanceNote);
  }

  /// <summary>Fill the balance column with Debit − Credit per journal entry; a non-zero
  /// result is tinted red and the column rejects typing.</summary>
  public static void WriteJournalBalance(IXLWorksheet sheet, IReadOnlyList<SheetColumn> columns, int rows)
  {
    var list = columns.ToList();
    // Returns the 1-based column number, or 0 when the field is absent, because FindIndex gives
    // -1.
    int At(string field) => list.FindIndex(k => k.Field == field) + 1;
    string Letter(string field) => XLHelper.GetColumnLetterFromNumber(At(field));

    var balance = At(JournalBalanceField);
    // Without the balance column among the columns there is nothing to fill.
    if (balance == 0)
      return;
    var id = Letter(ImportIdField);
    var debit = Letter("DocumentLines[0].Debit");
    var credit = Letter("DocumentLines[0].Credit");
    // At least one formula row is written: rows = 0 gives last = 4, a single row.
    var last = SingleDataRow + Math.Max(rows, 1) - 1;
    var autoVat = At("AutoVAT") > 0 ? Letter("AutoVAT") : null;
    for (var r = SingleDataRow; r <= last; r++)
    {
      // For row r, the formula sums all Debit and all Credit values on the sheet whose import id
      // equals this row's id, so every row of one entry shows the same entry-wide difference. For
      // example, an entry BT-1 with a debit of 100 and a credit of 100 shows 0 on both rows. ROUND
      // to 6 places keeps tiny floating remainders from showing as non-zero.
      var formula =
        $"ROUND(SUMIFS({debit}:{debit},{id}:{id},{id}{r})-SUMIFS({credit}:{credit},{id}:{id},{id}{r}),6)";
      // When any row of the entry has AutoVAT set to Yes, Có or tYES, a text message replaces the
      // difference. Text fails the ISNUMBER test below, so those rows are never tinted red.
      if (autoVat is not null)
        formula =
          $"IF(COUNTIFS({id}:{id},{id}{r},{autoVat}:{autoVat},\"Yes\")+COUNTIFS({id}:{id},{id}{r},{autoVat}:{autoVat},\"Có\")"
          + $"+COUNTIFS({id}:{id},{id}{r},{autoVat}:{autoVat},\"tYES\")>0,\"Thuế tự động: kiểm ở bước 3\",{formula})";
      // A row with a blank import id shows an empty string. The &"" turns a number or an empty
      // cell into text before TRIM.
      sheet.Cell(r, balance).FormulaA1 = $"IF(TRIM({id}{r}&\"\")=\"\",\"\",{formula})";
    }

    var range = sheet.Range(SingleDataRow, balance, last, balance);
    range.Style.NumberFormat.Format = "#,##0.######";
    // The anchor is relative, so Excel shifts the rule's formula to each row of the range.
    var anchor = range.FirstCell().Address.ToStringRelative();
    var style = range.AddConditionalFormat().WhenIsTrue($"AND(ISNUMBER({anchor}),{anchor}<>0)");
    style.Fill.SetBackgroundColor(XLColor.FromHtml("#FECACA"));
    style.Font.SetFontColor(XLColor.FromHtml("#991B1B"));
    // The rule reaches the last Excel row, so typing below the written formulas is rejected too.
    // The custom formula =FALSE never passes, and the Stop style blocks the entry.
    var validation = sheet
      .Range(SingleDataRow, balance, XLHelper.MaxRowNumber, balance)
      .CreateDataValidation();
    validation.Custom("=FALSE");
    validation.ErrorStyle = XLErrorStyle.Stop;
    validation.ShowInputMessage = false;
    validation.ShowErrorMessage = true;
    validation.ErrorTitle = "Cột Excel tự tính";
    validation.ErrorMessage = "Cột này Excel tự tính từ Debit và Credit; sửa ở Debit / Credit.";
  }

  /// <summary>
  /// In the two-sheet layout, any sheet not named Lines (ignoring case) gets the header wording.
  /// </summary>
  public static string LinkNote(bool singleSheet, string sheetName)
  {
    if (singleSheet)
      return "Các dòng hàng của cùng một chứng từ dùng chung số này. Có thể dùng số chứng từ của hệ thống khác, ví dụ HD-0001.";
    return sheetName.Equals("Lines", StringComparison.OrdinalIgnoreCase)
      ? "Mỗi dòng của sheet Lines là một dòng hàng. Điền đúng Số thứ tự chứng từ ở sheet Header mà dòng hàng này thuộc về."
      : "Mỗi dòng của sheet Header là một chứng từ. Mỗi chứng từ một số riêng, không trùng; sheet Lines dùng lại số này để nối dòng hàng.";
  }

  public static string DocEntryNote(bool singleSheet)
  {
    return "Có DocEntry: chứng từ đã được tạo trong SAP và sẽ được bỏ qua khi import lại. Muốn tạo lại chứng từ này, xóa DocEntry"
      + (singleSheet ? " ở tất cả các dòng của nó." : " của nó.");
  }

  /// <summary>
  /// Band fills the merged band row, Caption the label cell and Tint the column body. Title is the
  /// default band text and Alt the fill for alternate rows.
  /// </summary>
  private sealed record GroupStyle(
    string Band,
    string Caption,
    string Tint,
    string Title,
    string Alt
  );

  /// <summary>
  /// WriteSheet uses the HEADER entry for any group not listed here. KEY columns are hidden after
  /// the sheet is written.
  /// </summary>
  private static readonly Dictionary<string, GroupStyle> GroupStyles = new()
  {
    ["LINK"] = new GroupStyle("#4B5563", "#D1D5DB", "#F3F4F6", "LIÊN KẾT", "#E5E7EB"),
    ["HEADER"] = new GroupStyle(
      "#1D4ED8",
      "#BFDBFE",
      "#EFF6FF",
      "THÔNG TIN CHỨNG TỪ · điền ở dòng đầu của mỗi chứng từ; các dòng sau để trống hoặc điền giống hệt đều được",
      "#DBEAFE"
    ),
    ["LINE"] = new GroupStyle(
      "#15803D",
      "#BBF7D0",
      "#F0FDF4",
      "THÔNG TIN DÒNG HÀNG · mỗi dòng một mặt hàng",
      "#DCFCE7"
    ),
    ["SYSTEM"] = new GroupStyle(
      "#374151",
      "#E5E7EB",
      "#F9FAFB",
      "KẾT QUẢ IMPORT · ứng dụng tự ghi",
      "#F3F4F6"
    ),
    ["SOURCE"] = new GroupStyle(
      "#4B5563",
      "#D1D5DB",
      "#F3F4F6",
      "CHỨNG TỪ GỐC · chỉ xem: ứng dụng đọc lại từ SAP khi nạp file, sửa ở đây không có tác dụng",
      "#E5E7EB"
    ),
    ["KEY"] = new GroupStyle("#374151", "#E5E7EB", "#F9FAFB", "", "#F9FAFB"),
    ["LOTKEY"] = new GroupStyle(
      "#B45309",
      "#FDE68A",
      "#FFFBEB",
      "KHÓA DÒNG HÀNG",
      "#FEF3C7"
    ),
    ["CALC"] = new GroupStyle(
      "#6B21A8",
      "#E9D5FF",
      "#FAF5FF",
      "Excel tự tính",
      "#F3E8FF"
    ),
  };

  // Excel-calculated columns; they are skipped when a file is read back.
  private static readonly HashSet<string> ComputedFields = new(StringComparer.Ordinal) { JournalBalanceField, PaymentTotalField };

  // Cell borders repeat at every field inside a group but are emphasized at group edges.
  private static readonly XLColor GridColor = XLColor.FromHtml("#D4D4D4");
  /// <summary>
  /// Drawn as a thick left or right border wherever two neighbouring columns belong to different
  /// groups.
  /// </summary>
  private static readonly XLColor GroupBorderColor = XLColor.FromHtml("#111827");

  /// <summary>
  /// Group selects the style and band. List is the range of allowed values on the lists sheet.
  /// Locked columns get a grey fill, a locked caption and a validation that rejects typing.
  /// OpenList keeps the dropdown but drops the orange unknown-value warning, and Emphasis gives a
  /// white, bold body.
  /// </summary>
  public sealed record SheetColumn(
    string Field,
    string Label,
    string Group,
    string DataType = "",
    string? Note = null,
    IXLRange? List = null,
    bool Emphasis = false,
    bool Locked = false,
    bool OpenList = false
  ) : DocumentGridColumn(Field, Label, Group);

  /// <summary>
  /// Notes are narrower in the banded layout.
  /// </summary>
  private static double NoteWidth(bool banded) => banded ? 56 : 84;

  /// <summary>
  /// Estimates the number of wrapped lines as length / (width × 0.93) characters per line, at 16
  /// points per line plus 12 of padding. For a 100-character banded note: 56 × 0.93 = 52.08,
  /// ceil(1.92) = 2 lines, so the height is 44.
  /// </summary>
  private static double NoteHeight(string note, bool banded)
  {
    return Math.Ceiling(note.Length / (NoteWidth(banded) * 0.93)) * 16 + 12;
  }

  /// <summary>
  /// Picks the note in this order: enum dropdown, reference without dropdown, reference with
  /// values, date, numeric type. Any other field gets null, meaning no note.
  /// </summary>
  public static string? ColumnNote(SavedDocumentTemplate? saved, string path, string dataType)
  {
    // Enum values: the dropdown carries them, no reference table needed.
    var enumOptions = DocumentValueMapper.EnumOptions(path, dataType);
    if (enumOptions is not null)
      return $"Chọn từ danh sách: {string.Join(" / ", enumOptions.Select(o => o.Label))}.";
    // A reference list without a dropdown: the code is typed and checked on upload.
    var nameless =
      saved?.References.FirstOrDefault(r => r.Path == path && r.Values.Count > 0) is { } reference
      && reference.NoDropdown;
    if (nameless)
      return LongListNote;
    var list = saved?.References.FirstOrDefault(r => r.Path == path && r.Values.Count > 0);
    if (list is not null)
      return ListNote(
        list.Values.Select(v => v.Id).FirstOrDefault(id => id.Length > 0 && id[0] != '-')
          ?? list.Values[0].Id
      );
    if (dataType.StartsWith("Edm.Date", StringComparison.Ordinal))
      return DateNote;
    // Among numeric types, a last path segment containing "Percent" gets the percent note, as in
    // "DocumentLines[0].DiscountPercent".
    if (dataType is "Edm.Int16" or "Edm.Int32" or "Edm.Int64" or "Edm.Double" or "Edm.Decimal")
      return path.Split('.')[^1].Contains("Percent", StringComparison.OrdinalIgnoreCase)
        ? PercentNote
        : NumberNote;
    return null;
  }

  /// <summary>Reference texts of a list-valued field.</summary>
  public static List<string>? ReferenceTexts(SavedDocumentTemplate? template, string path)
  {
    if (template is null)
      return null;
    // References marked NoDropdown are excluded, so TemplateList builds no list range for those
    // fields.
    var reference = template.References.FirstOrDefault(r =>
      r.Path == path && r.Values.Count > 0 && !r.NoDropdown
    );
    return reference?.Values.Select(DocumentValueMapper.ReferenceText).ToList();
  }

  public static string ListNote(string example)
  {
    return $"Chọn trong danh sách (\"mã – tên\"), hoặc chỉ gõ mã, ví dụ {example}. Excel Microsoft 365: gõ vài chữ của mã hoặc tên để lọc danh sách. Ô tô màu cam: giá trị không có trong danh sách.";
  }

  /// <summary>
  /// Adds an in-cell dropdown but turns the error message off, so values outside the list can still
  /// be typed. Those values are then only flagged by the colouring below.
  /// </summary>
  public static void AddListRule(IXLRange cells, IXLRange list, bool flagUnknown = true)
  {
    var validation = cells.CreateDataValidation();
    validation.List(list, true);
    validation.ShowErrorMessage = false;
    validation.ShowInputMessage = false;
    if (!flagUnknown)
      return;
    // Value = the part before " – " (or the code when the cell holds a bare code); any
    // other value is flagged on import too, so the colouring is only an early warning.
    var sheetName = list.Worksheet.Name;
    // The list reference is absolute, so every row tests the same list. The anchor cell is
    // relative, so each row tests its own value.
    var first = list.RangeAddress.FirstAddress.ToStringFixed();
    var last = list.RangeAddress.LastAddress.ToStringFixed();
    var listRef = $"'{sheetName}'!{first}:{last}";
    var anchor = cells.FirstCell().Address.ToStringRelative();
    var value = $"TRIM({anchor}&\"\")";
    const string dash = " – ";
    // A value passes if one of four COUNTIFs finds it: an exact entry, an entry that begins with
    // the value and the dash, one that ends with the dash and the value, or one with the dash, the
    // value and a " (" suffix. Against entry "101 – Main", the values "101 – Main", "101" and
    // "Main" all pass.
    var warning = $"AND({value}<>\"\",COUNTIF({listRef},{value})=0,"
      + $"COUNTIF({listRef},{value}&\"{dash}*\")=0,COUNTIF({listRef},\"*{dash}\"&{value})=0,"
      + $"COUNTIF({listRef},\"*{dash}\"&{value}&\" (*\")=0)";
    var style = cells.AddConditionalFormat().WhenIsTrue(warning);
    style.Fill.SetBackgroundColor(XLColor.FromHtml(UnknownFill));
    style.Font.SetFontColor(XLColor.FromHtml(UnknownFont));
  }

  /// <summary>A list column must show its entries on open, so the column is widened to fit
  /// its longest "code – name" (capped at 55) whenever that is wider than its header.</summary>
  public static double ListWidth(IXLRange list, double width)
  {
    // Adds 3 characters of padding, caps at 55 and never narrows below the given width. A longest
    // entry of 30 characters with width 14 gives 33; an empty list keeps the width.
    var longest = list.CellsUsed().Select(c => c.GetString().Length).DefaultIfEmpty(0).Max();
    return Math.Max(width, Math.Min(longest + 3, 55));
  }

  /// <summary>
  /// Builds the sheet in stages: styles each column and writes its technical name and caption, then
  /// merges the bands, applies the queued validations and sizes the caption row from the notes. It
  /// then places the notes, writes and tints the data rows, and finally hides, freezes, filters and
  /// protects.
  /// </summary>
  public static IXLWorksheet WriteSheet(
    XLWorkbook book,
    string name,
    IReadOnlyList<SheetColumn> columns,
    bool banded,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> rows,
    IReadOnlyList<string>? rowStatuses = null,
    bool autoFilter = false,
    IReadOnlyDictionary<string, string>? bandTitles = null,
    IReadOnlyList<bool>? alternate = null,
    string? activeField = null,
    int freezeColumns = 1
  )
  {
    var sheet = book.Worksheets.Add(name);
    // Every cell is unlocked first, so protection applies only to the header range that is locked
    // at the end.
    sheet.Style.Protection.Locked = false;
    var headerRow = banded ? SingleCaptionRow : TwoSheetCaptionRow;
    var dataRow = banded ? SingleDataRow : TwoSheetDataRow;
    // The column count is kept at least 1, so the filter and protection ranges stay valid with
    // zero columns.
    var endColumn = Math.Max(1, columns.Count);
    // Notes are collected first because the caption row height depends on the tallest note, and
    // the band height must be known before the comment boxes are sized.
    var sheetNotes = new List<(IXLCell Cell, int Column, string Text)>();
    var prompts = new List<Action>();
    for (var column = 1; column <= columns.Count; column++)
    {
      var meta = columns[column - 1];
      var style = GroupStyles.GetValueOrDefault(meta.Group) ?? GroupStyles["HEADER"];
      var body = sheet.Column(column);
      body.Style.Fill.BackgroundColor = XLColor.FromHtml(style.Tint);
      // Date columns display as yyyy-mm-dd, and string columns use the "@" text format so typed
      // codes stay text.
      body.Style.NumberFormat.Format = meta.DataType.StartsWith("Edm.Date", StringComparison.Ordinal)
        ? "yyyy-mm-dd"
        : meta.DataType == "Edm.String"
        ? "@"
        : "General";
      // A new cell type keeps Excel default full protection; unlock first.
      body.Style.Protection.Locked = false;
      // The width is the label length + 4, clamped to 14..40: a 6-character label gives 14, a
      // 50-character label gives 40.
      body.Width = Math.Clamp(meta.Label.Length + 4, 14, 40);
      // A list column shows its entries on open: widen it to fit the longest
      // "code – name", not just the header.
      if (meta.List is not null && !meta.Locked)
        body.Width = ListWidth(meta.List, body.Width);
      var bodyBorder = body.Style.Border;
      bodyBorder.LeftBorder =
        bodyBorder.RightBorder =
        bodyBorder.TopBorder =
        bodyBorder.BottomBorder =
          XLBorderStyleValues.Thin;
      bodyBorder.LeftBorderColor =
        bodyBorder.RightBorderColor =
        bodyBorder.TopBorderColor =
        bodyBorder.BottomBorderColor =
          GridColor;
      // The thick edge is drawn on both sides of a group boundary: right here and left on the next
      // column.
      if (column < columns.Count && columns[column].Group != meta.Group)
      {
        bodyBorder.RightBorder = XLBorderStyleValues.Thick;
        bodyBorder.RightBorderColor = GroupBorderColor;
      }

      if (column > 1 && columns[column - 2].Group != meta.Group)
      {
        bodyBorder.LeftBorder = XLBorderStyleValues.Thick;
        bodyBorder.LeftBorderColor = GroupBorderColor;
      }
      if (meta.Emphasis)
      {
        body.Style.Fill.BackgroundColor = XLColor.White;
        body.Style.Font.Bold = true;
      }

      // This comes after the Emphasis block, so a locked column's grey fill overrides the white
      // emphasis fill.
      if (meta.Locked)
      {
        body.Style.Fill.BackgroundColor = XLColor.FromHtml(LockedFill);
        body.Style.Font.FontColor = XLColor.FromHtml("#4B5563");
      }
      if (meta.Group == "SOURCE")
        body.Style.Font.FontColor = XLColor.FromHtml("#374151");

      sheet.Cell(TechnicalRow, column).SetValue(meta.Field);

      var labelCell = sheet.Cell(headerRow, column);
      labelCell.SetValue(meta.Locked ? LockMark + meta.Label : meta.Label);
      labelCell.Style.Fill.BackgroundColor = XLColor.FromHtml(style.Caption);
      labelCell.Style.Font.Bold = true;
      labelCell.Style.Alignment.WrapText = true;
      labelCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

      // The column's note, else the group's note for a link column.
      var note =
        meta.Note
        ?? (
          meta.Group == "LINK"
            ? LinkNote(banded, name)
            : meta.Field == DocEntryField
              ? DocEntryNote(banded)
              : meta.Locked
                ? LockedNote
                : null
        );
      if (note is not null)
        sheetNotes.Add((labelCell, column, note));

      // A C# for loop shares one variable across iterations. The closures below therefore capture
      // this per-iteration copy rather than the final value of column.
      var lastColumn = column;
      if (meta.Locked)
      {
        prompts.Add(() =>
        {
          // A never-true formula rejects typing in a locked column.
          var validation = sheet
            .Range(dataRow, lastColumn, XLHelper.MaxRowNumber, lastColumn)
            .CreateDataValidation();
          validation.Custom("=FALSE");
          validation.ErrorStyle = XLErrorStyle.Stop;
          validation.ErrorTitle = "Ô bị khóa";
          validation.ErrorMessage =
            meta.Group == "LINK"
              ? "Ứng dụng dùng cột này để liên kết với chứng từ nguồn; không sửa."
              : LockedNote;
          validation.ShowErrorMessage = true;
          validation.ShowInputMessage = false;
        });
      }
      else if (meta.List is not null)
        prompts.Add(() =>
          AddListRule(
            sheet.Range(dataRow, lastColumn, XLHelper.MaxRowNumber, lastColumn),
            meta.List,
            !meta.OpenList
          )
        );
    }

    var bandHeight = banded ? 32 : 0.0;
    if (banded)
    {
      // Walks runs of adjacent columns with the same group; the sentinel column count + 1 flushes
      // the last run. Groups LINK, HEADER, HEADER, LINE give bands over 1, 2–3 and 4. A group that
      // appears again later gets its own band.
      var start = 1;
      for (var column = 2; column <= columns.Count + 1; column++)
      {
        if (column <= columns.Count && columns[column - 1].Group == columns[start - 1].Group)
          continue;
        var style =
          GroupStyles.GetValueOrDefault(columns[start - 1].Group)
          ?? GroupStyles["HEADER"];
        var band = sheet.Range(SingleBandRow, start, SingleBandRow, column - 1);
        band.Merge();
        var text = bandTitles?.GetValueOrDefault(columns[start - 1].Group) ?? style.Title;
        band.FirstCell().SetValue(text);
        band.Style.Fill.BackgroundColor = XLColor.FromHtml(style.Band);
        band.Style.Font.FontColor = XLColor.White;
        band.Style.Font.Bold = true;
        band.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        band.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        band.Style.Alignment.WrapText = true;
        // A merged cell wraps to the width of ALL its columns together, so the
        // line height is sized per band: the full text shows, and short bands stay one line.
        var lines = Math.Ceiling(
          (double)text.Length
            * 1.2
            / Math.Max(
              1,
              Enumerable.Range(start, column - start).Sum(c => sheet.Column(c).Width)
            )
        );
        // The tallest band sets the band row's height.
        bandHeight = Math.Max(bandHeight, lines * 15 + 4);
        start = column;
      }
      sheet.Row(SingleBandRow).Height = bandHeight;
    }

    // The validations run only now, once all columns, widths and bands are in place.
    foreach (var prompt in prompts)
      prompt();
    // Band row and caption row together must hold the tallest note, with a minimum caption height
    // of 34. A banded note of height 76 with a band of 32 gives 76 + 4 − 32 = 48.
    var captionHeight = Math.Max(
      34,
      (sheetNotes.Count == 0 ? 0 : sheetNotes.Max(n => NoteHeight(n.Text, banded))) + 4 - bandHeight
    );
    sheet.Row(headerRow).Height = captionHeight;

    foreach (var (cell, column, text) in sheetNotes)
    {
      // Each note box starts one column to the right, at the band row when banded. Its height is
      // capped to band + caption − 4 so it stays above the data rows.
      var comment = cell.CreateComment();
      comment.Author = "Quametec";
      comment.AddText(text);
      comment.Position.Column = column + 1;
      comment.Position.Row = banded ? SingleBandRow : headerRow;
      comment.Position.RowOffset = NoteRowOffset;
      comment.Style.Size.Width = NoteWidth(banded);
      comment.Style.Size.Height = Math.Min(NoteHeight(text, banded), bandHeight + captionHeight - 4);
    }

    for (var r = 0; r < rows.Count; r++)
    {
      for (var c = 1; c <= columns.Count; c++)
        WriteValue(sheet.Cell(dataRow + r, c), rows[r].GetValueOrDefault(columns[c - 1].Field));

      // On alternate rows, locked columns take the darker grey and emphasis columns stay white.
      // Columns whose group has no style keep their fill.
      if (alternate is not null && r < alternate.Count && alternate[r])
        for (var c = 1; c <= columns.Count; c++)
        {
          if (columns[c - 1].Locked)
            sheet.Cell(dataRow + r, c).Style.Fill.BackgroundColor = XLColor.FromHtml(LockedAltFill);
          else if (
            !columns[c - 1].Emphasis
            && GroupStyles.TryGetValue(columns[c - 1].Group, out var s)
          )
            sheet.Cell(dataRow + r, c).Style.Fill.BackgroundColor = XLColor.FromHtml(s.Alt);
        }

      var status = rowStatuses is not null && r < rowStatuses.Count ? rowStatuses[r] : null;
      if (status is null)
        continue;
      // Any other status text, such as not imported or skipped, uses the locked grey.
      var tint =
        status is TextCreated or TextCreatedDraft ? "#DCFCE7"
        : status == TextFailed ? "#FEE2E2"
        : status == TextUnknown ? "#FEF3C7"
        : status == TextPending ? "#E0E7FF"
        : LockedFill;
      var color = XLColor.FromHtml(tint);
      for (var c = 1; c <= columns.Count; c++)
      {
        var group = columns[c - 1].Group;
        // The && binds tighter than ||. Only LINK and SYSTEM cells are tinted, plus the first cell
        // when the first column is a SOURCE column.
        if (group == "LINK" || group == "SYSTEM" || c == 1 && columns[0].Group == "SOURCE")
          sheet.Cell(dataRow + r, c).Style.Fill.BackgroundColor = color;
      }
      var statusIndex = columns.ToList().FindIndex(x => x.Field == StatusField);
      if (statusIndex >= 0)
        sheet.Cell(dataRow + r, statusIndex + 1).Style.Font.Bold = true;
    }

    // Row 1 names are addressed by the import; it stays hidden.
    sheet.Row(TechnicalRow).Hide();
    // Freezes the rows down to the caption row and the given number of leading columns.
    sheet.SheetView.Freeze(headerRow, freezeColumns);
    for (var c = 1; c <= columns.Count; c++)
      if (columns[c - 1].Group == "KEY")
        sheet.Column(c).Hide();
    // The cursor starts on the first data row, in the requested field's column or in column 1 when
    // that field is absent.
    var active = activeField is null
      ? -1
      : columns.ToList().FindIndex(x => x.Field == activeField);
    sheet.Cell(dataRow, active >= 0 ? active + 1 : 1).SetActive(true);
    // The filter range covers at least the caption row and one more row, so it is valid even
    // without data.
    if (autoFilter)
      sheet.Range(headerRow, 1, Math.Max(dataRow + rows.Count - 1, headerRow + 1), endColumn).SetAutoFilter();

    // Lock the header rows; data cells stay editable.
    sheet.Range(1, 1, headerRow, endColumn).Style.Protection.Locked = true;
    // Protect is called without a password. The allowed elements let users insert rows and
    // columns, format cells and edit objects, while the locked header cells cannot be changed.
    sheet.Protect(XLProtectionAlgorithm.Algorithm.SimpleHash)
      .AllowElement(XLSheetProtectionElements.InsertColumns)
      .AllowElement(XLSheetProtectionElements.InsertRows)
      .AllowElement(XLSheetProtectionElements.InsertHyperlinks)
      .AllowElement(XLSheetProtectionElements.SelectLockedCells)
      .AllowElement(XLSheetProtectionElements.FormatCells)
      .AllowElement(XLSheetProtectionElements.SelectUnlockedCells)
      .AllowElement(XLSheetProtectionElements.EditObjects);
    return sheet;
  }

  /// <summary>List range of a template column from its enum options or saved reference.</summary>
  public static IXLRange? TemplateList(
    XLWorkbook book,
    string path,
    string dataType,
    SavedDocumentTemplate? template
  )
  {
    // Enum values: the classic dropdown.
    var enumOptions = DocumentValueMapper.EnumOptions(path, dataType);
    // Enum labels win over reference texts. With neither, there is no list; AddList also returns
    // null when every value is empty.
    var values = enumOptions?.Select(o => o.Label).ToList() ?? ReferenceTexts(template, path);
    return values is null ? null : AddList(book, path, values);
  }

  public static void Arrange(XLWorkbook book, IXLWorksheet first)
  {
    // The lists sheet goes to the last position before the first sheet is set to position 1 and
    // made the active, selected tab.
    var lists = book.Worksheets.FirstOrDefault(s => s.Name == ListsSheet);
    if (lists is not null)
      lists.Position = book.Worksheets.Count;
    first.Position = 1;
    first.SetTabActive();
    first.SetTabSelected();
  }

  /// <summary>Add one referenced display list and return its cell range.</summary>
  public static IXLRange? AddList(XLWorkbook book, string title, IReadOnlyList<string> values)
  {
    // Empty values and ordinal duplicates are dropped, keeping first-seen order. Values "A", "",
    // "A", "B" give rows 2–3 holding "A" and "B".
    var cleaned = values.Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    if (cleaned.Count == 0)
      return null;
    var sheet =
      book.Worksheets.FirstOrDefault(x => x.Name == ListsSheet) ?? book.Worksheets.Add(ListsSheet);
    sheet.Visibility = XLWorksheetVisibility.Hidden;
    // Each call claims the next free column, starting at column 1 on a new sheet. The title goes
    // in row 1, and the returned range covers only the values below it.
    var column = (sheet.LastColumnUsed()?.ColumnNumber() ?? 0) + 1;
    sheet.Cell(1, column).SetValue(title);
    for (var index = 0; index < cleaned.Count; index++)
      sheet.Cell(index + 2, column).SetValue(cleaned[index]);
    return sheet.Range(2, column, cleaned.Count + 1, column);
  }

  /// <summary>Identify whether a file is a fresh template or an exported result.</summary>
  public static void WriteMarker(
    XLWorkbook book,
    string layout,
    string documentType,
    string key,
    string environment,
    string host,
    string company,
    bool isResult,
    bool isDraft = false
  )
  {
    // Adds the marker sheet with no existence check, so it is written once per workbook.
    var sheet = book.Worksheets.Add(MarkerSheet);
    // The cells are laid out A1..I1 as marker, document type, key, layout, RESULT or TEMPLATE,
    // environment, host, company, and DRAFT or empty. ReadMarker reads the same positions.
    var values = new[]
    {
      layout == SingleLayout ? SingleMarker : TwoSheetMarker,
      documentType,
      key,
      layout,
      isResult ? "RESULT" : "TEMPLATE",
      environment,
      host,
      company,
      isDraft ? "DRAFT" : "",
    };
    for (var i = 0; i < values.Length; i++)
      sheet.Cell(1, i + 1).SetValue(values[i]);
    // A very hidden sheet cannot be unhidden from Excel's own sheet menu.
    sheet.Visibility = XLWorksheetVisibility.VeryHidden;
  }

  /// <summary>
  /// Without a marker sheet, returns empty strings and null info. C1 is returned as JsonValue in
  /// both formats; in the newer format it holds the key written by WriteMarker.
  /// </summary>
  public static (string Marker, string JsonValue, DocumentFileInfo? Info) ReadMarker(
    XLWorkbook book
  )
  {
    var sheet = book.Worksheets.FirstOrDefault(x => x.Name == MarkerSheet);
    if (sheet is null)
      return ("", "", null);
    var marker = sheet.Cell(1, 1).GetString();
    var json = sheet.Cell(1, 3).GetString();
    var info = new DocumentFileInfo { DocumentType = sheet.Cell(1, 2).GetString() };
    if (marker is SingleMarker or TwoSheetMarker)
    {
      info.Layout = sheet.Cell(1, 4).GetString();
      info.IsResult = sheet.Cell(1, 5).GetString() == "RESULT";
      info.Environment = sheet.Cell(1, 6).GetString();
      info.Host = sheet.Cell(1, 7).GetString();
      info.Company = sheet.Cell(1, 8).GetString();
      info.IsDraft = sheet.Cell(1, 9).GetString() == "DRAFT";
    }
    else
    {
      // The older format stores environment, host and company as a JSON string array in C1. Fewer
      // than three entries, or text that is not JSON, leave those three properties unset.
      info.Layout = HeaderLinesLayout;
      try
      {
        var values = JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        if (values.Length >= 3)
        {
          info.Environment = values[0];
          info.Host = values[1];
          info.Company = values[2];
        }
      }
      catch (JsonException)
      {
        // A file with an unreadable value just lacks the binding.
      }
    }

    return (marker, json, info);
  }

  /// <summary>
  /// Fields and Labels are aligned by index, with index 0 for column A. Blank technical cells stay
  /// as empty strings so the positions hold.
  /// </summary>
  private sealed record SheetLayout(List<string> Fields, List<string> Labels, int DataRow);

  private static SheetLayout ReadLayout(
    IXLWorksheet sheet,
    int technicalRow,
    int captionRow,
    int dataRow
  )
  {
    // An empty technical row gives 0 columns. The import id check below then throws.
    var last =
      sheet.Row(technicalRow).LastCellUsed()?.Address.ColumnNumber ?? 0;
    var fields = Enumerable
      .Range(1, last)
      .Select(c => sheet.Cell(technicalRow, c).GetString().Trim())
      .ToList();
    var labels = Enumerable
      .Range(1, last)
      .Select(c => captionRow > 0 ? sheet.Cell(captionRow, c).GetString().Trim() : "")
      .ToList();
    // Zero or several import id columns both reject the sheet.
    if (fields.Count(f => f.Equals(ImportIdField, StringComparison.OrdinalIgnoreCase)) != 1)
      throw new InvalidOperationException(
        $"Sheet {sheet.Name}: không tìm thấy cột {ImportIdLabel}. Tải lại file mẫu từ ứng dụng."
      );
    // Blank names are ignored. The others are mapped by SystemKey and compared ignoring case, so
    // "docentry" next to "__DocEntry" counts as a duplicate.
    var keys = fields.Where(f => f.Length > 0).Select(SystemKey).ToList();
    if (keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != keys.Count)
      throw new InvalidOperationException(
        $"Sheet {sheet.Name}: có cột bị trùng. Tải lại file mẫu từ ứng dụng."
      );
    return new SheetLayout(fields, labels, dataRow);
  }

  /// <summary>Rows holding at least one real (non-system) document column.</summary>
  private static IEnumerable<(int Row, Dictionary<string, object?> Values)> ReadRows(
    IXLWorksheet sheet,
    SheetLayout layout
  )
  {
    // Values are stored under SystemKey names. Blank and whitespace-only cells and
    // Excel-calculated columns are skipped. A row is returned only if it keeps a non-system key;
    // ImportId is not a system field, so a row holding only an import id is returned, while a row
    // holding only result columns is not.
    for (var r = layout.DataRow; r <= (sheet.LastRowUsed()?.RowNumber() ?? 0); r++)
    {
      var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
      for (var c = 1; c <= layout.Fields.Count; c++)
      {
        var field = layout.Fields[c - 1];
        if (field.Length == 0 || ComputedFields.Contains(field))
          continue;
        var cell = sheet.Cell(r, c);
        if (cell.IsEmpty())
          continue;
        var value = CellValue(cell);
        if (
          !string.IsNullOrWhiteSpace(
            Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
          )
        )
          values[SystemKey(field)] = value;
      }

      if (values.Keys.Any(k => !IsSystemField(k)))
        yield return (r, values);
    }
  }

  private static string RowId(int row, Dictionary<string, object?> values, string sheet)
  {
    // Numbers are turned into text with the invariant culture, so id 1 becomes "1". A blank id
    // throws and names the sheet and row.
    var id = (Convert.ToString(values.GetValueOrDefault(ImportIdField), CultureInfo.InvariantCulture) ?? "").Trim();
    if (id.Length == 0)
      throw new InvalidOperationException($"Sheet {sheet}, dòng {row}: thiếu {ImportIdLabel}.");
    return id;
  }

  private static void TakeSystem(
    ParsedDocument document,
    Dictionary<string, object?> values,
    int row
  )
  {
    // For each system column the first non-empty value wins through TryAdd. Only a differing
    // DocEntry is reported: rows with 15 and then 16 add an issue and keep 15. Conflicts in other
    // fields keep the first value without an issue.
    foreach (var (field, _) in SystemColumns)
    {
      var value = (
        Convert.ToString(values.GetValueOrDefault(field), CultureInfo.InvariantCulture) ?? ""
      ).Trim();
      if (value.Length == 0)
        continue;
      if (
        document.System.TryGetValue(field, out var old)
        && old != value
        && field == DocEntryField
      )
      {
        document.Issues.Add(
          new DocumentIssue
          {
            Field = field,
            Message = $"Dòng {row}: DocEntry ({value}) khác các dòng khác ({old}) của cùng chứng từ số {document.ImportId}.",
          }
        );
      }
      document.System.TryAdd(field, value);
    }
  }

  /// <summary>Single-sheet layout (technical row 1, group row 2, label row 3, data
  /// from row 4): rows sharing an import id form one document.</summary>
  public static ParsedWorkbook ReadSingle(IXLWorksheet sheet)
  {
    var layout = ReadLayout(sheet, TechnicalRow, SingleCaptionRow, SingleDataRow);
    var parsed = new ParsedWorkbook();
    var source = new DocumentGridSheet { Name = sheet.Name };
    for (var c = 0; c < layout.Fields.Count; c++)
    {
      // Only real document columns go into the source grid. The import id column is kept, while
      // system columns and blank technical cells are skipped.
      if (layout.Fields[c].Length > 0 && !IsSystemField(layout.Fields[c]))
        source.Columns.Add(
          new DocumentGridColumn
          {
            Field = layout.Fields[c],
            Label = layout.Labels[c].Length > 0 ? layout.Labels[c] : layout.Fields[c],
            Group = GroupOf(layout.Fields[c]),
          }
        );
    }

    // Field-to-label lookup, used to name the field in conflict messages.
    var labels = source.Columns.ToDictionary(
      c => c.Field,
      c => c.Label,
      StringComparer.OrdinalIgnoreCase
    );

    // Per document: the row where each header field was first given.
    var documents = new Dictionary<string, (ParsedDocument Document, Dictionary<string, int> FirstRows)>(
      StringComparer.Ordinal
    );
    foreach (var row in ReadRows(sheet, layout))
    {
      // Ids are compared ordinally, so "HD-1" and "hd-1" form two documents.
      var id = RowId(row.Row, row.Values, sheet.Name);
      if (!documents.TryGetValue(id, out var entry))
      {
        entry = (
          new ParsedDocument { ImportId = id, FirstRow = row.Row },
          new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        );
        documents[id] = entry;
        parsed.Documents.Add(entry.Document);
      }
      var document = entry.Document;
      TakeSystem(document, row.Values, row.Row);
      var shared = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
      foreach (var (field, value) in row.Values)
      {
        if (IsSystemField(field) || field.Equals(ImportIdField, StringComparison.OrdinalIgnoreCase))
          continue;
        if (field.StartsWith(LinePrefix, StringComparison.Ordinal))
          shared[field[LinePrefix.Length..]] = value;
        else if (document.Header.TryGetValue(field, out var old))
        {
          if (!SameValue(old, value))
            document.Issues.Add(
              new DocumentIssue
              {
                Field = field,
                Message = $"Dòng {row.Row}: {labels.GetValueOrDefault(field, field)} ({Display(value)}) khác dòng {entry.FirstRows[field]} ({Display(old)}) của cùng chứng từ số {id}.",
              }
            );
        }
        else
        {
          document.Header[field] = value;
          entry.FirstRows[field] = row.Row;
        }
      }
      // A row with only header fields adds no line, but it still appears in the source grid.
      if (shared.Count > 0)
      {
        document.Lines.Add((row.Row, shared));
        parsed.LineCount++;
      }

      var visible = row.Values.Where(x => !IsSystemField(x.Key)).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
      source.Rows.Add(visible);
    }

    parsed.SourceSheets.Add(source);
    return parsed;
  }

  /// <summary>Header and Lines sheets joined by the import id.</summary>
  public static ParsedWorkbook ReadHeaderLines(
    IXLWorksheet header,
    IXLWorksheet lines,
    bool legacy
  )
  {
    // The two-sheet layout takes bare field names, so names with dots or brackets are rejected.
    // The grid is named "Lines" or "Header" whatever the sheet's casing.
    DocumentGridSheet Source(IXLWorksheet sheet, SheetLayout layout, bool lineSheet)
    {
      var grid = new DocumentGridSheet
      {
        Name = sheet.Name.Equals("Lines", StringComparison.OrdinalIgnoreCase)
          ? "Lines"
          : "Header",
      };
      for (var c = 0; c < layout.Fields.Count; c++)
      {
        var field = layout.Fields[c];
        if (field.Length == 0 || IsSystemField(field))
          continue;
        if (field.Contains('.') || field.Contains('['))
          throw new InvalidOperationException(
            $"Sheet {sheet.Name}: cột '{field}' phải là tên field đơn như {(lineSheet ? "ItemCode, Quantity" : "CardCode, DocDate")}."
          );
        grid.Columns.Add(
          new DocumentGridColumn
          {
            Field = field,
            Label = layout.Labels[c].Length > 0 ? layout.Labels[c] : field,
            Group = GroupOf(field, lineSheet),
          }
        );
      }

      return grid;
    }

    var parsed = new ParsedWorkbook();
    // Legacy sheets have labels on row 1, technical names on row 2 and data from row 3.
    var headerLayout = legacy
      ? ReadLayout(header, LegacyTechnicalRow, 1, LegacyDataRow)
      : ReadLayout(header, TechnicalRow, TwoSheetCaptionRow, TwoSheetDataRow);
    var lineLayout = legacy
      ? ReadLayout(lines, LegacyTechnicalRow, 1, LegacyDataRow)
      : ReadLayout(lines, TechnicalRow, TwoSheetCaptionRow, TwoSheetDataRow);
    var headerGrid = Source(header, headerLayout, false);
    var lineGrid = Source(lines, lineLayout, true);
    var documents = new Dictionary<string, ParsedDocument>(StringComparer.Ordinal);
    // Header rows are read first so that line rows can be checked against the ids they define.
    foreach (var row in ReadRows(header, headerLayout))
    {
      var id = RowId(row.Row, row.Values, header.Name);
      if (documents.ContainsKey(id))
        throw new InvalidOperationException(
          $"Sheet {header.Name}, dòng {row.Row}: {ImportIdLabel} '{id}' bị trùng."
        );
      var document = new ParsedDocument { ImportId = id, FirstRow = row.Row };
      TakeSystem(document, row.Values, row.Row);
      foreach (var (field, value) in row.Values)
        if (!IsSystemField(field) && !field.Equals(ImportIdField, StringComparison.OrdinalIgnoreCase))
          document.Header[field] = value;
      documents[id] = document;
      parsed.Documents.Add(document);
      headerGrid.Rows.Add(
        row.Values.Where(x => !IsSystemField(x.Key))
          .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase)
      );
    }
    foreach (var row in ReadRows(lines, lineLayout))
    {
      var id = RowId(row.Row, row.Values, lines.Name);
      if (!documents.TryGetValue(id, out var document))
        throw new InvalidOperationException(
          $"Sheet {lines.Name}, dòng {row.Row}: {ImportIdLabel} '{id}' không có trong sheet {header.Name}."
        );
      // The line keeps every non-system field except the import id. Keys are used as written, with
      // no prefix to strip.
      var line = row
        .Values.Where(x =>
          !IsSystemField(x.Key) && !x.Key.Equals(ImportIdField, StringComparison.OrdinalIgnoreCase)
        )
        .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
      // A line row with nothing but its id adds no line, but it is still kept in the grid.
      if (line.Count > 0)
      {
        document.Lines.Add((row.Row, line));
        parsed.LineCount++;
      }
      lineGrid.Rows.Add(
        row.Values.Where(x => !IsSystemField(x.Key))
          .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase)
      );
    }
    parsed.SourceSheets.Add(headerGrid);
    parsed.SourceSheets.Add(lineGrid);
    return parsed;
  }

  /// <summary>Excel hands dates back as real dates: normalize to yyyy-MM-dd
  /// so Display and comparisons keep working on text.</summary>
  public static object? CellValue(IXLCell cell)
  {
    return cell.DataType switch
    {
      XLDataType.Number => cell.GetDouble() % 1 == 0 && Math.Abs(cell.GetDouble()) < 9e15
        ? Convert.ToInt64(cell.GetDouble())
        : cell.GetDouble(),
      XLDataType.Boolean => cell.GetBoolean(),
      XLDataType.DateTime => cell.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
      _ => cell.GetFormattedString().Trim(),
    };
  }

  /// <summary>
  /// Null and JSON null become "". JSON strings come back without quotes, and doubles and other
  /// formattable values use the invariant culture, so 1.5 shows as "1.5".
  /// </summary>
  public static string Display(object? value)
  {
    return value switch
    {
      null => "",
      JsonElement json when json.ValueKind == JsonValueKind.String => json.GetString() ?? "",
      JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => "",
      JsonElement json => json.ToString(),
      double number => number.ToString(CultureInfo.InvariantCulture),
      IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
      _ => value.ToString() ?? "",
    };
  }

  /// <summary>
  /// Compares the trimmed display text ordinally, so values of different types with the same text
  /// count as equal.
  /// </summary>
  private static bool SameValue(object? a, object? b)
  {
    return Display(a).Trim().Equals(Display(b).Trim(), StringComparison.Ordinal);
  }

  /// <summary>
  /// Null writes nothing, and a DateTime is written as its date part. Any other value that is not a
  /// JsonElement is serialized to one. A JSON number is written as a double and a boolean as a
  /// boolean; anything else becomes text.
  /// </summary>
  public static void WriteValue(IXLCell cell, object? value)
  {
    if (value is null)
      return;
    if (value is DateTime date)
    {
      cell.SetValue(date.Date);
      cell.Style.NumberFormat.Format = "yyyy-mm-dd";
      return;
    }
    // Serializing sends a long or decimal down the number branch, while a string stays a JSON
    // string and takes the text branch.
    var json = value as JsonElement?
      ?? JsonSerializer.SerializeToElement(value);
    if (json.ValueKind == JsonValueKind.Number && json.TryGetDouble(out var number))
    {
      cell.SetValue(number);
      return;
    }
    if (json.ValueKind is JsonValueKind.True or JsonValueKind.False)
    {
      cell.SetValue(json.GetBoolean());
      return;
    }

    var text = Display(value);
    if (text.Length == 0)
      return;
    // Key cells that could look like dates or numbers stay text, so a value such
    // as "08/2026" is not turned into a serial number when the file is reopened.
    cell.SetValue(text[..Math.Min(text.Length, 32767)]);
    cell.Style.NumberFormat.Format = "@";
  }

  /// <summary>
  /// Header and line keys ignore case. Each line keeps its source row for messages. System values
  /// use the "__" keys, compared ordinally, and Issues collects conflicts found while reading.
  /// </summary>
  public sealed class ParsedDocument
  {
    public string ImportId { get; init; } = "";
    public int FirstRow { get; init; }
    public Dictionary<string, object?> Header { get; } =
      new(StringComparer.OrdinalIgnoreCase);
    public List<(int Row, Dictionary<string, object?> Values)> Lines { get; } = [];
    public Dictionary<string, string> System { get; } = new(StringComparer.Ordinal);
    public List<DocumentIssue> Issues { get; } = [];
  }

  /// <summary>
  /// Documents are listed in order of first appearance. LineCount counts lines across all
  /// documents, and SourceSheets hold the visible rows of each sheet that was read.
  /// </summary>
  public sealed class ParsedWorkbook
  {
    public List<ParsedDocument> Documents { get; } = [];
    public int LineCount { get; set; }
    public List<DocumentGridSheet> SourceSheets { get; } = [];
  }
}
