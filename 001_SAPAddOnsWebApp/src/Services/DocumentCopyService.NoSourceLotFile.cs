/*
 * Builds a downloadable .xlsx workbook for entering lot and serial lines on a target document that
 * has no source document. It first validates the filter, then loads the target's column template
 * and that template's references. A single read session fills a LotStock with warehouses, bins,
 * managed items and their units. After the session is disposed, the method combines that data with
 * marker info and the list of unchecked columns into a LotWorkbook.Book, writes it, and returns
 * the bytes with a timestamped file name.
 */
using System.Globalization;
using SAP_AddOns_WebApp.Models;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace SAP_AddOns_WebApp.Services
{
    public sealed partial class DocumentCopyService
    {
        public async Task<(byte[] Content, string FileName)> LotFileNoSourceAsync(
            DocumentCopyFilter filter, CancellationToken cancellationToken)
        {
            var target = filter.Target;
            RequireLotFlow(filter);
            // Any non-empty source type means a source document was chosen, so this path refuses
            // it rather than building a template.
            if (filter.SourceType.Length > 0)
            {
                throw new ArgumentException(
                    "File mẫu chỉ dùng khi không có chứng từ gốc. Với chứng từ gốc, tìm và chọn chứng từ ở bước 2.");
            }

            var documentType = filter.TargetType;
            // Tên và thứ tự cột luôn theo đúng máy và môi trường đang đăng nhập.
            var template = NoSourceTemplate(target, documentType);
            template.References = await _templates.ReadReferencesAsync(
                    target, documentType, template, cancellationToken);

            var stock = new LotStock();
            List<Row> managedItems = null!;
            LineUnits units = null!;
            // The read error is held instead of thrown at once, so the session is always disposed
            // before the exception leaves the method.
            ISapReads reads = _reads.Open(target);
            Exception? readError = null;
            try
            {
                // Tất cả kho và mọi kho được quản lý theo vị trí.
                foreach (var warehouse in await ReadRowsAsync(
                    reads, stock, "AllWarehouses", new SapReadArgs(), cancellationToken))
                    stock.Warehouses[Str(warehouse, "WarehouseCode")] = warehouse;
                // Chỉ hàng được quản lý lot/serial mới liên quan.
                managedItems = await ReadRowsAsync(reads, stock, "ManagedItems",
                    SapReadArgs.List("flags", ["Y"]), cancellationToken);
                units = await ReadUnitsAsync(
                    reads, stock, managedItems, Array.Empty<string>(), cancellationToken);
                // Vị trí của đúng các kho có cấu hình vị trí.
                var warehouseCodes = stock.Warehouses.Keys.Where(stock.HasBins).ToList();
                // The bin query runs only when at least one warehouse is bin-managed, so it is
                // never sent an empty warehouse list.
                if (warehouseCodes.Count > 0)
                {
                    var bins = await ReadRowsAsync(reads, stock, "Bins",
                        SapReadArgs.List("warehouses", warehouseCodes), cancellationToken);
                    foreach (var bin in bins) stock.AddBin(bin);
                }
            }
            catch (Exception error)
            {
                readError = error;
            }
            finally
            {
                if (reads is not null) await reads.DisposeAsync();
            }
            // ExceptionDispatchInfo rethrows the captured exception with its original stack trace
            // rather than restarting it here.
            if (readError is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(readError).Throw();

            var columns = LotColumns(target);
            // One timestamp feeds both the marker text and the file name, so the two agree to the
            // minute.
            var stamp = DateTime.Now;
            var info = new DocumentCopyWorkbook.MarkerInfo(
                    "", documentType, LotWorkbook.FileKey(filter.Target),
                    new DocumentFileInfo
                    {
                        Layout = "COPY",
                        DocumentType = documentType,
                        Environment = filter.Target.Environment,
                        Host = filter.Target.HOST,
                        Company = filter.Target.Name
                    },
                    stamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Array.Empty<string>(), Array.Empty<string>());
            var uncheckedColumns = template.Columns.Select(column => (column.Path, column.Label)).ToList();
            // For non-inventory types, a CardCode column is put first when the template lacks one,
            // since the partner code is required there.
            if (!MarketingDocumentTypes.IsInventory(documentType)
                && uncheckedColumns.All(column => column.Path != "CardCode"))
            {
                uncheckedColumns.Insert(0, ("CardCode", "Mã " + DocumentCopyFlows.Partner(documentType)));
            }

            // Bins whose Inactive value is "tYES" are dropped, and the remaining codes are sorted
            // case-insensitively.
            var binCodes = (from row in stock.Bins.Values
                            where Str(row, "Inactive") != "tYES"
                            select Str(row, "BinCode")).OrderBy(code => code, StringComparer.OrdinalIgnoreCase).ToList();
            // When there are more active bins than PartnerLimit, the workbook gets an empty bin
            // list instead of a cut-down one.
            var content = LotWorkbook.Write(new LotWorkbook.Book
            {
                Info = new LotWorkbook.Info(info, "",
                    columns.Lot, columns.Serial, false),
                Warehouses = stock.Options(),
                Columns = NoSourceColumns(template, uncheckedColumns),
                Labels = NoSourceLabels(uncheckedColumns),
                BinCodes = binCodes.Count <= PartnerLimit ? binCodes : new List<string>(),
                ManagedItems = managedItems.Select(new ManagedItemContext { targetType = documentType, units = units }.ToManagedItem).ToList()
            }, null);
            // The name joins the document type, a fixed tag and the stamp, for example a stamp at
            // 09:05 ends in "_0905.xlsx".
            return (content, $"{documentType}_LoSerial_KhongGoc_{stamp:yyyyMMdd_HHmm}.xlsx");
        }
    }
}
