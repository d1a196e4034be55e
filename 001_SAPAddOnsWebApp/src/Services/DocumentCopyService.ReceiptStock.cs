/*
 * Prepares the stock lookups and attribute values used when copying a receipt workbook into SAP.
 * LoadReceiptStockAsync gathers the distinct lot numbers, serials and bin codes from the book's
 * rows and fills the shared LotStock with SAP reads. Read failures for serial stock and bin
 * contents become warnings, so the export continues. Attributes turns a row's optional fields into
 * JSON, normalising dates and reporting bad ones to the IssueSink.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using static SAP_AddOns_WebApp.Services.LotWorkbook;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    private static async Task LoadReceiptStockAsync(
        ISapReads reads, LotStock stock, Book book, List<string> warnings,
        CancellationToken cancellationToken)
    {
        // Blank numbers are dropped and duplicates removed case-sensitively, so "L1" and "l1" are
        // both looked up.
        var lotNumbers = book.Lots.Select(r => r.Text("BatchNumber")).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        var serials = book.Serials.Select(r => r.Text("SerialNumber")).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // Each lookup runs only when the book has numbers of that kind, so no read is made with an
        // empty list.
        if (lotNumbers.Count > 0)
        {
            stock.ExistingBatches = await ReadRowsAsync(reads, stock, "ExistingBatches",
                SapReadArgs.List("items", ItemsManagedBy(stock, "Lô")).With("numbers", lotNumbers), cancellationToken);
        }

        if (serials.Count > 0)
        {
            stock.ExistingSerials = await ReadRowsAsync(reads, stock, "ExistingSerials",
                SapReadArgs.List("items", ItemsManagedBy(stock, "Serial")).With("numbers", serials), cancellationToken);
        }

        // Current serial locations are read only for returned or re-entering documents; other
        // receipts skip this read.
        if (book.Info.Returned || book.Info.Reenters)
        {
            if (serials.Count > 0)
            {
                var serialItems = ItemsManagedBy(stock, "Serial");
				if (serialItems is not null && serialItems.Count > 0)
				{
					try
					{
						stock.Serials = await ReadRowsAsync(reads, stock, "SerialStock",
							SapReadArgs.List("items", serialItems)
								.With("warehouses", stock.Warehouses.Keys.ToList()), cancellationToken);
					}
					catch (SapReadException ex)
					{
						// Can't see this company's serials yet? Then it is not a reason to
						// stop the whole export: it only weakens the "which warehouse is
						// this serial really in right now" check, which SAP still does when
						// the document is created.
						stock.SerialStockKnown = false;
						warnings.Add("Chưa kiểm tra được serial nào đang ở trong kho (" + ex.Message.TrimEnd().TrimEnd('.') + "); SAP kiểm tra khi tạo. Muốn ứng dụng kiểm tra trước: ở Setting → Kết nối công ty SAP, chọn Máy chủ database dùng để đọc (tài khoản chỉ đọc) hoặc DI API cho kết nối của công ty này.");
					}
				}
            }
        }

        // Bin codes from all three row kinds are merged case-insensitively, so "a-01" and "A-01"
        // count once; only bins that IsRestrictedBin flags are kept.
        var restricted = book.Lots.Concat(book.Serials).Concat(book.Bins)
            .Select(r => r.Text("BinCode")).Where(b => b.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(bin => IsRestrictedBin(stock, bin)).ToList();
        if (restricted.Count == 0)
        {
            return;
        }

        try
        {
            stock.BinContents = await ReadRowsAsync(reads, stock, "BinContents",
                SapReadArgs.List("bins", restricted), cancellationToken);
            stock.BinBatchContents = await ReadRowsAsync(reads, stock, "BinBatchContents",
                SapReadArgs.List("bins", restricted), cancellationToken);
            // Set only after both reads succeed; if the second read throws, BinContents may
            // already be filled while this flag is not set here.
            stock.ContentsKnown = true;
        }
        catch (SapReadException ex)
        {
            warnings.Add("Chưa kiểm tra được giới hạn một mặt hàng / một lô / SL tối đa của vị trí (" + ex.Message + "); SAP sẽ kiểm tra khi tạo.");
        }
    }

    /// <summary>
    /// Parsed with the invariant culture, so "1.5" and "1e3" pass and "1,5" fails; zero, negatives
    /// and infinities are rejected, and NaN fails the &gt; 0 test.
    /// </summary>
    private static bool TryQuantity(string text, out double quantity) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out quantity)
        && quantity > 0 && !double.IsInfinity(quantity);

    private static JsonObject Attributes(
        Row row, IEnumerable<string> fields, Optional[] options, string at, IssueSink sink)
    {
        var result = new JsonObject();
        // Errors raised below are reported at this location, and the sink keeps it after the
        // method returns.
        sink.At = at;
        foreach (var field in fields)
        {
            // A field without a matching option, or with empty text, is left out of the result.
            var option = options.FirstOrDefault(o => o.Field == field);
            var value = row.Text(field);
            if (option is null || value.Length == 0)
            {
                continue;
            }

            if (!option.Date)
            {
                result[field] = value;
                continue;
            }

            if (DateTime.TryParseExact(value, AttributeDates, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date))
            {
                // An accepted date is rewritten as yyyy-MM-dd; a failed parse reports an error and
                // leaves the field out.
                result[field] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                sink.Error("date", $"{at}: {option.Label} '{value}' không phải ngày. Gõ dạng năm-tháng-ngày, ví dụ 2026-10-14.");
            }
        }

        return result;
    }
}
