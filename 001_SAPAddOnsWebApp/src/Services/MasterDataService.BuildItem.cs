/*
 * Turns one parsed file object into a PlanItem that says what the import will do with it in SAP,
 * plus the JSON payload to send. BuildItem first skips rows that a previous run already finished.
 * It then chooses between adding and editing from the plan mode and whether a SAP record was
 * found, and collects errors and warnings in item.Issues through local helpers. Next it maps each
 * main-sheet column and each row of the further sheets into the payload, recording before/after,
 * change and undo entries for edits. Finally it condenses a new object's changes into per-sheet
 * summaries and sets Kind to error, same, add or edit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
	// Works out what one object of the file means against SAP: skip, add, edit, same or error,
	// with the payload to write and the changes/undo values to show.
	private PlanItem BuildItem(FileObject obj, JsonElement? existing, bool caseOnly, Plan plan, List<FileColumn> mainColumns, Dictionary<string, List<ListValue>> otherGroups, Dictionary<string, int> lengths, string mainSheet)
	{
		// The definition supplies the key and name property names and the table and column used
		// for length limits; plan.Type supplies the noun used in messages.
		var definition = plan.Def;
		var type = plan.Type;
		string noun = definition.Noun;
		string key = definition.KeyProperty;
		// With IgnoreCode the file's key cell is dropped, so code is empty and every later key
		// check treats the row as having no code.
		string code = plan.IgnoreCode ? "" : Text(obj.Values.GetValueOrDefault(key));
		var item = new PlanItem { ImportId = obj.ImportId, Row = obj.Row, Code = code, Name = Text(obj.Values.GetValueOrDefault(definition.NameProperty)) };
		// keyColumn is null when the file has no key column; errors then carry no column, and
		// keyLabel falls back to the definition's label.
		var keyColumn = FindMain(key);
		string keyLabel = keyColumn?.Label ?? definition.MainField(key).Label;

		// A row the last run already created or updated (or couldn't tell) is not sent again.
		string status = Text(obj.Values.GetValueOrDefault(StatusField));
		// Only these three statuses skip the row; any other status, including an empty cell, lets
		// the row be processed again.
		if (status == TextCreated || status == TextUpdated || status == TextUnknown)
		{
			item.Kind = "skip";
			string written = Text(obj.Values.GetValueOrDefault(CodeField));
			// A non-empty code written back by the last run is shown in place of the file's key
			// cell.
			item.Code = written is { Length: > 0 } ? written : code;
			item.Skip = status == TextUnknown ? "Lần trước chưa xác định được kết quả: kiểm tra trong SAP. Muốn gửi lại, xóa ô Kết quả của dòng này." : "Lần trước đã " + (status == TextCreated ? "thêm" : "sửa") + " xong.";
			return item;
		}

		// sapCode holds SAP's spelling of the key when a record was found, otherwise the file
		// code; caseDiffers is true only when the two differ, e.g. file "ab01" against SAP "AB01".
		string sapCode = (existing.HasValue ? ReadString(existing.Value, key) : null) ?? code;
		bool caseDiffers = existing.HasValue && !sapCode.Equals(code, StringComparison.Ordinal);
		// In add mode, a match that differs only in letter case is dropped: the row gets a
		// warning, existing is cleared, and the object continues as a new one.
		if (plan.Mode == "add" && caseOnly && existing.HasValue)
		{
			item.Issues.Add(At("warning", mainSheet, obj.Row, keyColumn, $"đã có {type.Noun} mã \"{sapCode}\" trong SAP, chỉ khác chữ hoa / thường. Vẫn thêm được; kiểm tra lại nếu là cùng một {noun}.", null, true));
			existing = null;
			caseDiffers = false;
		}
		// Any other mode decides by existence: add when SAP has no record, edit when it has one.
		bool adding = plan.Mode switch
		{
			"add" => true,
			"edit" => false,
			_ => !existing.HasValue,
		};
		// An edit needs a SAP record; an empty code and an unknown code get different messages,
		// and edit mode adds a hint about the mode to choose.
		if (!adding && !existing.HasValue)
		{
			AddError(keyColumn, code.Length == 0
				? "để trống." + (plan.Mode == "edit" ? " Cần mã để tìm " + noun + " cần sửa." : "")
				: $"không có {type.Noun} mã \"{code}\" trong SAP." + (plan.Mode == "edit" ? " Muốn thêm mới, chọn \"Thêm mới hoặc sửa\" ở bước 1." : ""));
			return item;
		}
		if (adding)
		{
			// Reached only in add mode, because in the other modes an existing record makes this
			// an edit; the message includes the existing record's name.
			if (existing.HasValue)
			{
				AddError(keyColumn, $"mã \"{code}\" đã có trong SAP ({ReadString(existing.Value, definition.NameProperty)}). Muốn sửa {noun} này, chọn \"Sửa {noun} đã có\" hoặc \"Thêm mới hoặc sửa\" ở bước 1; nếu là {noun} mới, đổi mã khác.");
				return item;
			}
			// These checks do not return, so every problem of a new row is reported together. In
			// upsert without manual codes, a new object must leave the key empty so SAP assigns
			// one from the series.
			if (plan.Mode == "upsert" && code.Length > 0 && !plan.Manual)
			{
				AddError(keyColumn, $"mã \"{code}\" chưa có trong SAP. {Capital(noun)} mới thì để trống ô {keyLabel} (SAP cấp mã theo series đã chọn); {noun} đã có thì sửa lại mã cho đúng.");
			}
			if (plan.Manual && code.Length == 0)
			{
				AddError(keyColumn, definition.HasSeries ? $"để trống. Bạn chọn tự gõ mã (Manual) cho {noun} mới ở bước 1: gõ mã cho {noun} này." : "để trống. " + Capital(noun) + " mới phải có mã (SAP không cấp mã tự động): gõ mã cho dòng này.");
			}
			// lengths is keyed "Table.Column"; with no entry, no length check is made.
			if (code.Length > 0 && lengths.TryGetValue(definition.Table + "." + definition.KeyColumn, out int maxLength) && code.Length > maxLength)
			{
				AddError(keyColumn, $"mã \"{code}\" dài {code.Length} ký tự, SAP chỉ nhận tối đa {maxLength}.");
			}
			if (item.Name.Length == 0)
			{
				AddError(FindMain(definition.NameProperty), "để trống. Thêm mới " + noun + " phải có tên.");
			}
		}
		else
		{
			// The definition can reject editing this particular record, and that ends the row.
			string? problem = definition.ObjectProblem(existing!.Value, type, plan.Mode, code);
			if (problem != null)
			{
				AddError(keyColumn, problem);
				return item;
			}
			if (caseDiffers)
			{
				item.Issues.Add(At("warning", mainSheet, obj.Row, keyColumn, $"mã trong file \"{code}\" khác mã trong SAP \"{sapCode}\" chỉ ở chữ hoa / thường; ứng dụng dùng mã \"{sapCode}\" của SAP.", null, true));
				// From here on, the payload, the messages and item.Code use SAP's spelling of the
				// code.
				item.Code = code = sapCode;
			}
		}
		item.Kind = adding ? "add" : "edit";
		// For an add this is default(JsonElement), whose kind is Undefined, so ReadString returns
		// null for it.
		JsonElement current = existing.GetValueOrDefault();
		// An edit whose file row has no name shows SAP's name instead.
		if (!adding && item.Name.Length == 0)
		{
			item.Name = ReadString(current, definition.NameProperty) ?? "";
		}

		var payload = new JsonObject();
		if (adding)
		{
			// An empty code leaves the key out of the payload; StartNew lets the definition add
			// its own starting fields, and Series is set only when it is positive.
			if (code.Length > 0)
			{
				payload[key] = code;
			}
			definition.StartNew(payload, type);
			if (plan.Series > 0)
			{
				payload["Series"] = plan.Series;
			}
		}

		// Main sheet.
		var dates = new Dictionary<string, string>(StringComparer.Ordinal);
		// mainValues keeps each main value that mapped without a blocking problem, for the type
		// rules and the add summary; dates feeds the date-pair check below.
		var mainValues = new Dictionary<string, Mapped>(StringComparer.Ordinal);
		var editedPriceLists = new List<MasterPriceList>();
		// The key column was handled above, so it is skipped here.
		foreach (var column in mainColumns.Where(c => c.Field.Property != key))
		{
			// A missing or null cell leaves the field unchanged; it is an error only for a new
			// object when the company marks that field mandatory.
			if (!obj.Values.TryGetValue(column.Path, out var raw) || raw == null)
			{
				if (adding && plan.Fields.UserMandatory.GetValueOrDefault(column.Path))
				{
					AddError(column, "");
				}
				continue;
			}
			// A Problem without Warn drops this column from the payload; with Warn the value is
			// kept and the problem is recorded as a warning.
			var mapped = Map(raw, column, plan, otherGroups, lengths, null);
			if (mapped.Problem != null)
			{
				if (!mapped.Warn)
				{
					AddError(column, mapped.Problem);
					continue;
				}
				item.Issues.Add(At("warning", mainSheet, obj.Row, column, mapped.Problem, null, true));
			}
			mainValues[column.Field.Property] = mapped;
			if (column.Field.Kind == MasterKind.Date)
			{
				dates[column.Field.Property] = mapped.Value;
			}
			// Non-empty partner references from partner lookup columns are collected in
			// PartnerRefs.
			if (column.Field.Lookup is "Partner:same" or "Partner:other" or "Partner:vendor" && mapped.Value is { Length: > 0 } partner)
			{
				item.PartnerRefs.Add((column, partner));
			}
			// For edits, before is SAP's current value for the same field, and only values that
			// Same reports as different (taking Clear into account) are written; a new object
			// writes every mapped value.
			string? before = adding ? null : SapValue(definition, current, definition.Main, column.Field, current);
			if (adding || !Same(before, mapped.Value, mapped.Clear, column.Field))
			{
				// Fields stored in a sub-row go through SetRow. Price columns are checked first,
				// and a failed CheckPrice skips the column entirely, including its change and undo
				// records.
				var rowRef = column.Field.Row;
				if (rowRef != null)
				{
					if (rowRef.Property == "Price")
					{
						// A price column whose list number is not in plan.PriceLists is still
						// written, without CheckPrice.
						var priceList = plan.PriceLists.FirstOrDefault(l => l.Number == rowRef.Key);
						if (priceList != null)
						{
							if (!CheckPrice(plan, item, mainSheet, obj.Row, priceList, mapped, column, adding))
							{
								continue;
							}
							if (!adding)
							{
								// editedPriceLists is passed to ItemRules later.
								editedPriceLists.Add(priceList);
							}
						}
					}
					SetRow(payload, rowRef, Node(mapped.Value, mapped.Clear, column.Field));
				}
				else if (column.Field.IsVirtual)
				{
					definition.SetVirtual(payload, column.Field, mapped.Value);
				}
				else
				{
					payload[column.Field.Property] = Node(mapped.Value, mapped.Clear, column.Field);
				}
				// An edit records before/after by column path, a display change line and an undo
				// value; item fields listed in LockedOnceUsed are also added to Locked.
				if (!adding)
				{
					item.Before[column.Path] = before;
					item.After[column.Path] = mapped.Clear ? null : mapped.Value;
					item.Changes.Add(new MasterChange { Sheet = mainSheet, Column = column.Label, Action = mapped.Clear ? "clear" : "edit", Before = Shown(before, false, column, plan), After = Shown(mapped.Value, mapped.Clear, column, plan) });
					item.UndoMain[column.Path] = UndoValue(before, column, plan, item);
					if (definition is ItemDefinition && ItemDefinition.LockedOnceUsed.Contains(column.Field.Property))
					{
						item.Locked.Add((column, before, mapped.Value));
					}
				}
			}
		}

		// Company-mandatory fields whose column the file lacks (a new object in add-or-edit mode).
		if (adding && plan.Mode != "add")
		{
			// For a new object outside plain add mode, every company-mandatory main field that has
			// no column in the file is an error.
			foreach (var (path, _) in plan.Fields.UserMandatory.Where(p => p.Value && mainColumns.All(c => c.Path != p.Key) && plan.Fields.Get(p.Key)?.Item1.IsMain == true))
			{
				if (plan.Fields.Get(path) is { } found)
				{
					AddError(null, "file thiếu cột \"" + found.Item2.LabelFor(type.Code) + "\": trường bắt buộc của công ty khi thêm mới. Thêm cột bằng \"Chọn cột…\" ở bước 2 rồi tải lại file.");
				}
			}
		}

		// A pair is checked only when at least one side came from the file; the missing side falls
		// back to SAP's value for edits through ReadDate. The ordinal comparison orders dates
		// correctly when both are year-first and fixed-width, such as 2024-05-01 against
		// 2024-04-30, which is an error.
		foreach (var (startProperty, endProperty) in definition.DatePairs)
		{
			if (!dates.ContainsKey(startProperty) && !dates.ContainsKey(endProperty))
			{
				continue;
			}
			string? start = ReadDate(startProperty);
			if (start == null)
			{
				continue;
			}
			string? end = ReadDate(endProperty);
			if (end != null && string.CompareOrdinal(start, end) > 0)
			{
				// The error goes on the end column, or on the start column when the file has no
				// end column.
				AddError(FindMain(endProperty) ?? FindMain(startProperty), $"ngày {start} của \"{FindMain(startProperty)?.Label ?? definition.MainField(startProperty).Label}\" sau ngày {end} của \"{FindMain(endProperty)?.Label ?? definition.MainField(endProperty).Label}\". Ngày bắt đầu phải trước hoặc bằng ngày kết thúc.");
			}
		}

		// The type rules receive the payload and AddError, so they can add fields or errors of
		// their own.
		if (definition is ItemDefinition)
		{
			ItemRules(item, plan, mainColumns, mainValues, adding, current, payload, editedPriceLists, AddError, mainSheet);
		}
		if (definition is CostCenterDefinition)
		{
			CostCenterRules(item, plan, mainColumns, mainValues, adding, current, payload, AddError, mainSheet);
		}

		// Further sheets: one list per sheet, each row keyed by the sheet's own key columns.
		var oldDefaults = new List<OldDefault>();
		// addedRows holds short titles of new sub-rows per collection for the add summary at the
		// end.
		var addedRows = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		// A sheet with no rows for this object leaves its collection out of the payload.
		foreach (var layout in plan.Layout.Where(s => !s.Sheet.IsMain))
		{
			var sheet = layout.Sheet;
			string sheetName = plan.File.Sheets.First(s => s.Sheet == sheet).Name;
			var rows = obj.Lists.GetValueOrDefault(sheet.Collection) ?? new List<(int, Dictionary<string, object?>)>();
			if (rows.Count == 0)
			{
				continue;
			}
			// For edits, file rows are matched against SAP's rows of the collection. For adds, or
			// when SAP has no array under that name, every file row is new.
			var existingRows = adding || !current.TryGetProperty(sheet.Collection, out var sapList) || sapList.ValueKind != JsonValueKind.Array ? new List<JsonElement>() : sapList.EnumerateArray().ToList();
			// seenKeys ignores letter case, in the same way as Matches, so rows that differ only
			// in case count as duplicates.
			var seenKeys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			var defaultRows = new Dictionary<string, int>(StringComparer.Ordinal);
			var rowsOut = new JsonArray();
			// The Country cell, if present, is mapped first and passed as context to every
			// column's Map; a country that has a problem gives a null context.
			var contextColumn = layout.Columns.FirstOrDefault(c => c.Field.Property == "Country");
			foreach (var (row, values) in rows)
			{
				string? context = null;
				if (contextColumn != null && values.TryGetValue(contextColumn.Path, out var contextRaw) && contextRaw != null)
				{
					var contextMapped = Map(contextRaw, contextColumn, plan, otherGroups, lengths, null);
					context = contextMapped is { Problem: null } ? contextMapped.Value : null;
				}
				var mappedRow = new Dictionary<string, Mapped>(StringComparer.Ordinal);
				// An invalid row still goes through the duplicate check below, so it claims its
				// key before being skipped.
				bool rowValid = true;
				foreach (var column in layout.Columns)
				{
					if (!values.TryGetValue(column.Path, out var raw) || raw == null)
					{
						continue;
					}
					var mapped = Map(raw, column, plan, otherGroups, lengths, context);
					if (mapped.Problem != null)
					{
						if (!mapped.Warn)
						{
							RowError(column, mapped.Problem);
							rowValid = false;
							continue;
						}
						item.Issues.Add(At("warning", sheetName, row, column, mapped.Problem, null, true));
					}
					mappedRow[column.Field.Property] = mapped;
				}

				// When any key part is empty, the row is skipped; the error is reported only if
				// the row had no other error, naming every missing key column.
				var keyParts = sheet.KeyProperties.Select(k => Value(mappedRow, k)).ToList();
				if (keyParts.Any(k => k.Length == 0))
				{
					var missing = sheet.KeyProperties.Where(k => Value(mappedRow, k).Length == 0).ToList();
					if (rowValid)
					{
						RowError(SheetColumn(missing[0]), $"thiếu {string.Join(", ", missing.Select(k => SheetColumn(k)?.Label ?? k))}. Cột này dùng để nhận ra {sheet.RowWord}.");
					}
					continue;
				}
				// Key parts are joined with "|", e.g. "A" and "1" give "A|1".
				string rowKey = string.Join("|", keyParts);
				if (seenKeys.TryGetValue(rowKey, out int firstRow))
				{
					// The duplicate is reported on the last key column and cites the row where
					// that key first appeared.
					RowError(SheetColumn(sheet.KeyProperties[^1]), $"trùng {sheet.RowWord} với dòng {firstRow} của cùng {noun}.");
					continue;
				}
				seenKeys[rowKey] = row;
				if (!rowValid)
				{
					continue;
				}

				string title = definition.RowTitle(sheet, k => Value(mappedRow, k), (_, value) => value);
				// Matches compares every key part with SAP's value case-insensitively; the first
				// matching SAP row counts.
				var sapRow = existingRows.Cast<JsonElement?>().FirstOrDefault(e => Matches(e!.Value));
				// A new row needs a column and a value for each company-mandatory field of this
				// sheet.
				if (!sapRow.HasValue)
				{
					foreach (var (path, _) in plan.Fields.UserMandatory.Where(p => p.Value && plan.Fields.Get(p.Key)?.Item1 == sheet))
					{
						var mandatoryColumn = layout.Columns.FirstOrDefault(c => c.Path == path);
						if (mandatoryColumn == null)
						{
							RowError(null, $"file thiếu cột \"{plan.Fields.Get(path)?.Item2.LabelFor(type.Code) ?? path}\": trường bắt buộc của công ty khi thêm {sheet.RowWord}. Thêm cột bằng \"Chọn cột…\" ở bước 2 rồi tải lại file.");
						}
						else if (!mappedRow.ContainsKey(mandatoryColumn.Field.Property))
						{
							RowError(mandatoryColumn, "trường bắt buộc của công ty, cần có giá trị khi thêm " + sheet.RowWord + ".");
						}
					}
				}

				var rowPayload = new JsonObject();
				// The undo row starts with ImportId and gets the key values so the undo can find
				// the row again.
				var undoRow = new Dictionary<string, object?>(StringComparer.Ordinal) { ["ImportId"] = obj.ImportId };
				var rowChanges = new List<MasterChange>();
				foreach (var column in layout.Columns)
				{
					if (!mappedRow.TryGetValue(column.Field.Property, out var mapped))
					{
						continue;
					}
					bool isKey = sheet.KeyProperties.Contains(column.Field.Property);
					// The __Default column is never written into the row itself; a Yes calls
					// SetDefault. Addresses allow one default per AddressType value, and the other
					// sheets one default in all.
					if (column.Field.Property == "__Default")
					{
						if (mapped.Value == "tYES")
						{
							string defaultKind = sheet == BusinessPartnerDefinition.Addresses ? Value(mappedRow, "AddressType") : "";
							if (defaultRows.TryGetValue(defaultKind, out int otherRow))
							{
								RowError(column, $"dòng {otherRow} và dòng {row} cùng đặt \"Set as Default\" = Yes cho {DefaultLabel(sheet, mappedRow).ToLowerInvariant()}. Chỉ một dòng được là mặc định.");
							}
							else
							{
								defaultRows[defaultKind] = row;
								SetDefault(plan, sheet, mappedRow, payload, item, current, adding, mainSheet, title, oldDefaults);
							}
						}
					}
					else if (isKey)
					{
						// Key columns keep SAP's own spelling of an existing row.
						string? keyValue = sapRow.HasValue ? SapValue(definition, sapRow.Value, sheet, column.Field, current) ?? mapped.Value : mapped.Value;
						rowPayload[column.Field.Property] = Node(keyValue, false, column.Field);
						// The undo key uses SAP's display value when the row exists, otherwise the
						// file value.
						undoRow[column.Path] = (sapRow.HasValue ? Display(sapRow.Value, column, plan.Fields, plan.Lists, current) : null) ?? mapped.Value;
					}
					else
					{
						// A new row writes only values that are set or cleared. An existing row
						// writes only values that differ, and records them under
						// "Collection|rowKey|Property" for before/after and undo.
						string? before = sapRow.HasValue ? SapValue(definition, sapRow.Value, sheet, column.Field, current) : null;
						if (!sapRow.HasValue || !Same(before, mapped.Value, mapped.Clear, column.Field))
						{
							if (sapRow.HasValue || mapped.Value != null || mapped.Clear)
							{
								rowPayload[column.Field.Property] = Node(mapped.Value, mapped.Clear, column.Field);
								if (sapRow.HasValue)
								{
									string changeKey = $"{sheet.Collection}|{rowKey}|{column.Field.Property}";
									item.Before[changeKey] = before;
									item.After[changeKey] = mapped.Clear ? null : mapped.Value;
									rowChanges.Add(new MasterChange { Sheet = sheetName, Column = column.Label, Row = title, Action = mapped.Clear ? "clear" : "edit", Before = Shown(before, false, column, plan), After = Shown(mapped.Value, mapped.Clear, column, plan) });
									undoRow[column.Path] = UndoValue(before, column, plan, item);
								}
							}
						}
					}
				}

				// An edit that adds a row shows an "add" change. The short title drops a leading
				// prefix, and contacts use their quoted Name.
				if (!sapRow.HasValue)
				{
					if (!adding)
					{
						item.Changes.Add(new MasterChange { Sheet = sheetName, Row = title, Action = "add", After = "thêm " + title + RowDetail(definition, sheet, mappedRow) });
						item.AddedRows.Add(sheet.RowWord ?? sheet.Collection);
					}
					if (!addedRows.TryGetValue(sheet.Collection, out var added))
					{
						addedRows[sheet.Collection] = added = new List<string>();
					}
					string shortTitle;
					if (sheet != BusinessPartnerDefinition.Contacts)
					{
						string? prefix = new[] { "tài khoản ", "chi nhánh " }.FirstOrDefault(p => title.StartsWith(p, StringComparison.Ordinal));
						shortTitle = prefix != null ? title.Substring(prefix.Length) : title;
					}
					else
					{
						shortTitle = "\"" + Value(mappedRow, "Name") + "\"";
					}
					added.Add(shortTitle);
					rowsOut.Add(rowPayload);
				}
				else if (rowChanges.Count != 0)
				{
					// A changed bank account that would be written through the Service Layer is
					// rejected; new bank accounts are unaffected.
					if (sheet == BusinessPartnerDefinition.BankAccounts && plan.ServiceLayerWrites)
					{
						RowError(layout.Columns.FirstOrDefault(c => rowChanges.Any(x => x.Column == c.Label)), "công ty ghi qua Service Layer, mà Service Layer không sửa được tài khoản ngân hàng đối tác đã có (SAP coi là tài khoản mới và báo trùng). Để nguyên dòng này như trong SAP rồi sửa tài khoản trong SAP, hoặc ghi qua kết nối DI API (Setting → Kết nối công ty SAP). Thêm tài khoản mới thì vẫn được.");
					}
					else
					{
						// A numeric InternalKey from the SAP row is copied into the payload row
						// along with the changed values.
						string? internalKey = sheet.InternalKey;
						if (internalKey != null && sapRow.Value.TryGetProperty(internalKey, out var internalValue) && internalValue.ValueKind == JsonValueKind.Number)
						{
							rowPayload[internalKey] = JsonValue.Create(internalValue.GetInt64());
						}
						// An existing row is sent only when something changed, together with its
						// change lines and undo row; unchanged existing rows are left out of
						// rowsOut.
						rowsOut.Add(rowPayload);
						item.Changes.AddRange(rowChanges);
						if (!item.UndoLists.TryGetValue(sheet.Collection, out var undoRows))
						{
							item.UndoLists[sheet.Collection] = undoRows = new List<Dictionary<string, object?>>();
						}
						undoRows.Add(undoRow);
					}
				}

				// RowError and Matches capture the current row number, sheet name and keyParts.
				void RowError(FileColumn? column, string message) => item.Issues.Add(At("error", sheetName, row, column, message));

				bool Matches(JsonElement candidate) => sheet.KeyProperties.Select((k, i) => string.Equals(SapValue(definition, candidate, sheet, SheetColumn(k)!.Field, current), keyParts[i], StringComparison.OrdinalIgnoreCase)).All(x => x);
			}
			// The collection is written only when it has at least one new or changed row.
			if (rowsOut.Count > 0)
			{
				payload[sheet.Collection] = rowsOut;
			}

			FileColumn? SheetColumn(string property) => layout.Columns.FirstOrDefault(c => c.Field.Property == property);
		}

		// A row that was the default before and no longer is: undo sets it back to Yes.
		foreach (var old in oldDefaults)
		{
			// oldDefaults is filled by SetDefault. Entries whose sheet lacks a default column or
			// any key column are skipped.
			var layout = plan.Layout.FirstOrDefault(l => l.Sheet == old.Sheet);
			var defaultColumn = layout?.Columns.FirstOrDefault(c => c.Field.Property == "__Default");
			if (layout == null || defaultColumn == null)
			{
				continue;
			}
			var keyColumns = old.Sheet.KeyProperties.Select(k => layout.Columns.FirstOrDefault(c => c.Field.Property == k)).ToList();
			if (keyColumns.Any(c => c == null))
			{
				continue;
			}
			if (!item.UndoLists.TryGetValue(old.Sheet.Collection, out var undoRows))
			{
				item.UndoLists[old.Sheet.Collection] = undoRows = new List<Dictionary<string, object?>>();
			}
			var shown = keyColumns.Select(c => Shown(old.Keys.GetValueOrDefault(c!.Field.Property), false, c, plan)).ToList();
			// Undo rows store displayed values, so the old row's keys are converted with Shown
			// before matching; a row not yet present is created with its keys.
			var undoRow = undoRows.FirstOrDefault(r => keyColumns.Select((c, i) => string.Equals(r.GetValueOrDefault(c!.Path)?.ToString(), shown[i], StringComparison.OrdinalIgnoreCase)).All(x => x));
			if (undoRow == null)
			{
				undoRow = new Dictionary<string, object?>(StringComparer.Ordinal) { ["ImportId"] = obj.ImportId };
				for (int i = 0; i < keyColumns.Count; i++)
				{
					undoRow[keyColumns[i]!.Path] = shown[i];
				}
				undoRows.Add(undoRow);
			}
			undoRow[defaultColumn.Path] = "Yes";
		}

		// A new object is summed up per sheet instead of column by column.
		if (adding)
		{
			// For a new object, per-column changes are replaced by summaries: the price list count
			// with up to three labels, each cost center column, and each sheet's row count with up
			// to three short titles. For example, five rows give "5 <RowWord> (a, b, c, …)"; the
			// count includes rows that failed.
			item.Changes.Clear();
			var priceColumns = mainColumns.Where(c => c.Field.Row?.Property == "Price" && mainValues.ContainsKey(c.Field.Property)).ToList();
			if (priceColumns.Count > 0)
			{
				item.Changes.Add(new MasterChange { Sheet = "Giá", Action = "add", After = $"{priceColumns.Count} bảng giá ({string.Join(", ", priceColumns.Take(3).Select(c => c.Label))}{(priceColumns.Count > 3 ? ", …" : "")})" });
			}
			if (definition is CostCenterDefinition)
			{
				foreach (var column in mainColumns.Where(c => mainValues.ContainsKey(c.Field.Property)))
				{
					item.Changes.Add(new MasterChange { Sheet = mainSheet, Column = column.Label, Action = "add", After = Shown(mainValues[column.Field.Property].Value, false, column, plan) });
				}
			}
			foreach (var layout in plan.Layout.Where(s => !s.Sheet.IsMain))
			{
				var rows = obj.Lists.GetValueOrDefault(layout.Sheet.Collection);
				if (rows == null || rows.Count == 0)
				{
					continue;
				}
				var added = addedRows.GetValueOrDefault(layout.Sheet.Collection) ?? new List<string>();
				item.Changes.Add(new MasterChange
				{
					Sheet = plan.File.Sheets.First(s => s.Sheet == layout.Sheet).Name,
					Action = "add",
					After = $"{rows.Count} {layout.Sheet.RowWord}" + (added.Count > 0 ? " (" + string.Join(", ", added.Take(3)) + (added.Count > 3 ? ", …" : "") + ")" : ""),
				});
			}
		}

		// An error-level result gets no payload. An edit that left the payload empty is "same".
		if (item.Error)
		{
			item.Kind = "error";
			return item;
		}
		if (!adding && payload.Count == 0)
		{
			item.Kind = "same";
			return item;
		}
		item.Payload = payload;
		return item;

		FileColumn? FindMain(string property) => mainColumns.FirstOrDefault(c => c.Field.Property == property);

		void AddError(FileColumn? column, string message) => item.Issues.Add(At("error", mainSheet, obj.Row, column, message));

		// The file value wins; SAP's value is used only for edits.
		string? ReadDate(string property) => dates.TryGetValue(property, out var value) ? value : adding ? null : ReadString(current, property);

		// A non-object element or a missing property gives null; any other non-string value uses
		// ToString, e.g. the number 12 gives "12".
		static string? ReadString(JsonElement element, string property)
		{
			if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value))
			{
				return null;
			}
			return value.ValueKind switch
			{
				JsonValueKind.String => value.GetString(),
				JsonValueKind.Null or JsonValueKind.Undefined => null,
				_ => value.ToString(),
			};
		}
	}
}
