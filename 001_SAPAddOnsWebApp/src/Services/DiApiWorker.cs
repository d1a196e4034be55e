/*
 * Serves as a child-process bridge that answers Service Layer style requests through late-bound DI
 * API COM calls. Run reads one JSON command per line from standard input. Bridge.Handle parses it
 * and resets the per-command timing counters. Dispatch routes it by path either to a session
 * command (Login, Logout, ClientInfo, SqlRead) or to reading, adding, updating, removing, closing
 * or cancelling one business object. Every COM access goes through the reflection helpers Get, Set
 * and Call. The company object is connected lazily by Company() and reused by later commands until
 * Logout or the end of input disposes it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// DI API bridge, the child process started with <c>--di-worker</c> (see SapTransport.DiHandler). It
/// reads one command per line on standard input — {connection, method, endpoint, payload}, the
/// Service Layer request the web app would have sent — and answers each with one line
/// {status, body, contentType, timing}, after any number of {progress} lines. Requests are carried out
/// over DI API COM on the company of the SAP Business One client open on this machine. COM objects
/// are single-threaded, so Program runs <see cref="Run"/> on its own STA thread. Outside Windows there
/// is no DI API: every command is answered with a refusal.
/// </summary>
public static class DiApiWorker
{
    public static void Run()
    {
        string? line;
        // Outside Windows the loop still answers every line, blank ones included, with the 500
        // refusal, so the parent never waits for a reply that does not come.
        if (!OperatingSystem.IsWindows())
        {
            while ((line = Console.In.ReadLine()) != null)
                Reply(Answer(500, Error(-1, "DI API requires Windows")));
            return;
        }
        // Disposing the bridge when standard input closes releases the company COM object.
        using var bridge = new Bridge();
        while ((line = Console.In.ReadLine()) != null)
        {
            // On Windows a blank line gets no reply at all, so the parent must not count on one
            // answer per line it writes.
            if (line.Trim().Length == 0) continue;
            string reply;
            try
            {
                // Any exception (invalid JSON, a missing payload property, a COM failure) is
                // turned into a 500 reply, so one bad command does not end the worker.
                reply = bridge.Handle(line);
            }
            catch (Exception ex)
            {
                // InvokeMember wraps exceptions from the invoked COM member in
                // TargetInvocationException, so GetBaseException is used to report the COM error's
                // own message.
                reply = Answer(500, Error(-1, ex.GetBaseException().Message));
            }
            Reply(reply);
        }
    }

    /// <summary>Late-bound read of a COM property.</summary>
    public static object? Get(object target, string property)
        => target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, null, CultureInfo.InvariantCulture);

    /// <summary>
    /// The value goes through InvokeMember as a single-element argument array, which is how a
    /// property setter receives it.
    /// </summary>
    internal static void Set(object target, string property, object? value)
        => target.GetType().InvokeMember(property, BindingFlags.SetProperty, null, target, [value], CultureInfo.InvariantCulture);

    /// <summary>
    /// Because arguments is a params array, a caller passing an object?[] (as Open does with Keys)
    /// sends each element as a separate COM argument.
    /// </summary>
    internal static object? Call(object target, string method, params object?[] arguments)
        => target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, arguments, CultureInfo.InvariantCulture);

    /// <summary>
    /// Flushing after every line lets the parent read each progress or answer line at once, rather
    /// than when the output buffer fills.
    /// </summary>
    private static void Reply(string line)
    {
        Console.Out.WriteLine(line);
        Console.Out.Flush();
    }

    /// <summary>
    /// Progress lines carry only a progress field, which lets the reader tell them apart from the
    /// final answer that carries status.
    /// </summary>
    internal static void Progress(string stage) => Reply(JsonSerializer.Serialize(new { progress = stage }));

    /// <summary>
    /// The body is embedded as a JSON string, so a JSON body arrives escaped inside it. contentType
    /// is application/json even for the empty body of a 204.
    /// </summary>
    internal static string Answer(int status, string body, object? timing = null)
        => JsonSerializer.Serialize(new { status, body, contentType = "application/json", timing });

    /// <summary>Error body in the Service Layer's shape, so callers read it the same way.</summary>
    internal static string Error(int code, string message)
        => JsonSerializer.Serialize(new { error = new { code, message = new { lang = "en-us", value = message } } });

    /// <summary>The connection of one company over DI API and the commands run on it.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class Bridge : IDisposable
    {
        /// <summary>
        /// Object type passed to GetBusinessObject in SqlRead to obtain the recordset that runs the
        /// SQL.
        /// </summary>
        private const int RecordsetType = 300;

        // Service Layer collections and the DI API object types behind them.
        private static readonly Dictionary<string, int> ObjectTypes = new(StringComparer.Ordinal)
        {
            ["BusinessPartners"] = 2, ["Items"] = 4, ["Invoices"] = 13, ["CreditNotes"] = 14, ["DeliveryNotes"] = 15,
            ["Returns"] = 16, ["Orders"] = 17, ["PurchaseInvoices"] = 18, ["PurchaseCreditNotes"] = 19,
            ["PurchaseDeliveryNotes"] = 20, ["PurchaseReturns"] = 21, ["PurchaseOrders"] = 22, ["Quotations"] = 23,
            ["IncomingPayments"] = 24, ["JournalVouchers"] = 28, ["JournalEntries"] = 30, ["VendorPayments"] = 46,
            ["InventoryGenEntries"] = 59, ["InventoryGenExits"] = 60, ["ProfitCenters"] = 61, ["Drafts"] = 112,
            ["UserFieldsMD"] = 152, ["UserTablesMD"] = 153, ["DownPayments"] = 203, ["PurchaseDownPayments"] = 204,
            ["UserObjectsMD"] = 206, ["PurchaseQuotations"] = 540000006,
        };

        // Service Layer collection properties and the DI API collections that hold them.
        private static readonly Dictionary<string, string> Collections = new(StringComparer.Ordinal)
        {
            ["DocumentLines"] = "Lines", ["JournalEntryLines"] = "Lines", ["BPAddresses"] = "Addresses",
            ["ValidValuesMD"] = "ValidValues", ["ItemWarehouseInfoCollection"] = "WhsInfo", ["ItemPrices"] = "PriceList",
            ["DocumentLinesBinAllocations"] = "BinAllocations", ["PaymentInvoices"] = "Invoices",
            ["PaymentAccounts"] = "AccountPayments", ["DocumentInstallments"] = "Installments",
            ["ItemPreferredVendors"] = "PreferredVendors",
        };

        // Read-back properties whose text is a number.
        private static readonly HashSet<string> Numbers = new(StringComparer.Ordinal)
        {
            "DocEntry", "DocNum", "Series", "LineNum", "BaseEntry", "BaseLine", "BaseType", "TransId", "JdtNum",
            "FieldID", "AbsEntry", "Number", "DocTotal", "Quantity", "Price", "LineTotal",
        };

        /// <summary>
        /// Splits a path into entity, optional key in parentheses and optional action. For example,
        /// "Orders(12)/Close" gives Orders, 12 and Close. "Orders()" gives an empty but present
        /// key, and a key containing ')' makes the match fail, which leads to a 404.
        /// </summary>
        private static readonly Regex Resource = new(@"^(?<entity>[A-Za-z_]+)(\((?<key>[^)]*)\))?(/(?<action>[A-Za-z_]+))?$");

        /// <summary>
        /// Connected at most once by Company() and kept across commands; it is reset to null by
        /// Dispose, so the next command reconnects.
        /// </summary>
        private object? _company;
        /// <summary>
        /// Filled from the first command that carries a connection. It is never replaced
        /// afterwards, including after Logout.
        /// </summary>
        private ServiceLayerConfiguration? _connection;
        private readonly Stopwatch _watch = new();
        /// <summary>
        /// Per-command figures: _connect is the ms spent connecting (nonzero only in the command
        /// that connected), _query and _read are ms spent in DoQuery and in row reading, and the
        /// rest are counts.
        /// </summary>
        private long _connect, _query, _read, _queries, _rows, _cells;

        public string Handle(string line)
        {
            // Reset on every command so that the timing object in the answer covers this command
            // only.
            _watch.Restart();
            _connect = _query = _read = _queries = _rows = _cells = 0;
            using var command = JsonDocument.Parse(line);
            var root = command.RootElement;
            // Commands without a connection property leave the field null, so a later command that
            // carries one still gets to set it.
            _connection ??= root.TryGetProperty("connection", out var connection) ? connection.Deserialize<ServiceLayerConfiguration>() : null;
            var method = root.TryGetProperty("method", out var m) ? m.GetString() ?? "GET" : "GET";
            var endpoint = root.TryGetProperty("endpoint", out var e) ? e.GetString() ?? "" : "";
            var payload = root.TryGetProperty("payload", out var p) ? p.GetString() ?? "" : "";
            // The query string is dropped and the path unescaped and trimmed of slashes. For
            // example, "/Items('A%201')?$select=x" becomes "Items('A 1')".
            var path = Uri.UnescapeDataString(endpoint.Split('?')[0]).Trim('/');
            // The method is upper-cased so that "patch" matches the PATCH case in Dispatch.
            var (status, body) = Dispatch(method.ToUpperInvariant(), path, payload);
            return Answer(status, body, new
            {
                total = _watch.ElapsedMilliseconds, connect = _connect, queries = _queries, query = _query,
                rows = _rows, cells = _cells, read = _read,
            });
        }

        private (int, string) Dispatch(string method, string path, string payload)
        {
            // Session paths are matched exactly and case-sensitively before the resource pattern
            // is tried.
            switch (path)
            {
                case "Login":
                    // Login only makes sure the company is connected. The session id is built from
                    // this process id, and the timeout is a fixed value.
                    Company();
                    return (200, JsonSerializer.Serialize(new { SessionId = "DI-" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture), SessionTimeout = 30 }));
                case "Logout":
                    // Logout releases the company but keeps _connection, so the next command that
                    // needs the company reconnects with the same settings.
                    Dispose();
                    return (204, "");
                case "ClientInfo":
                {
                    // Each ClientInfo field is read as a property of the connected company and
                    // turned into text, or null when the property is null.
                    var company = Company();
                    return (200, JsonSerializer.Serialize(new
                    {
                        CompanyDb = Convert.ToString(Get(company, "CompanyDB"), CultureInfo.InvariantCulture),
                        Server = Convert.ToString(Get(company, "Server"), CultureInfo.InvariantCulture),
                        UserName = Convert.ToString(Get(company, "UserName"), CultureInfo.InvariantCulture),
                        CompanyName = Convert.ToString(Get(company, "CompanyName"), CultureInfo.InvariantCulture),
                    }));
                }
                case "SqlRead":
                    return SqlRead(payload);
            }
            // The entity must be a key of ObjectTypes, compared ordinally and case-sensitively, so
            // "orders(1)" gives a 404.
            var match = Resource.Match(path);
            if (!match.Success || !ObjectTypes.TryGetValue(match.Groups["entity"].Value, out var type))
                return (404, Error(-1, $"{method} {path}: không có qua DI API."));
            var key = match.Groups["key"].Success ? match.Groups["key"].Value : null;
            var action = match.Groups["action"].Success ? match.Groups["action"].Value : null;
            // GET needs a key (a list read answers 501). POST without a key adds. PATCH and DELETE
            // need a key. POST with a key and action Close or Cancel runs that action. Every other
            // combination, such as PUT or another action name, answers 405.
            return (method, key, action) switch
            {
                ("GET", not null, null) => Read(type, key),
                ("GET", null, null) => (501, Error(-1, $"Đọc danh sách {match.Groups["entity"].Value} qua DI API chưa làm được; chọn máy chủ database dùng để đọc cho kết nối này.")),
                ("POST", null, null) => Add(type, payload),
                ("PATCH", not null, null) => Update(type, key, payload),
                ("DELETE", not null, null) => Remove(type, key),
                ("POST", not null, "Close" or "Cancel") => Act(type, key, action!),
                _ => (405, Error(-1, $"{method} {path}: không làm được qua DI API.")),
            };
        }

        /// <summary>The DI API company of the SAP Business One client open on this machine, connected once.</summary>
        private object Company()
        {
            // Only the first successful call for a connection does the work below; later calls
            // return the cached company.
            if (_company is not null) return _company;
            var watch = Stopwatch.StartNew();
            var connection = _connection ?? new ServiceLayerConfiguration();
            // SAP_CLIENT is the only login mode accepted, and a connection without DiApi settings
            // is refused here as well.
            if (!string.Equals(connection.DiApi?.LoginMode, "SAP_CLIENT", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("DI API chỉ dùng SAP Business One đang mở trên máy này.");
            var uiConnection = connection.DiApi?.UiConnectionString ?? "";
            if (uiConnection.Length == 0)
                throw new InvalidOperationException("Kết nối chưa có chuỗi kết nối UI API của SAP Business One (Setting → Kết nối công ty SAP).");
            Progress("Mở UI API của SAP Business One");
            // GetTypeFromProgID returns null when the UI API ProgID is not registered on this
            // machine, which triggers the error.
            var guiType = Type.GetTypeFromProgID("SAPbouiCOM.SboGuiApi")
                ?? throw new InvalidOperationException("Máy này chưa cài SAP Business One (không có UI API).");
            var gui = Activator.CreateInstance(guiType)!;
            Progress("Kết nối SAP Business One đang mở");
            // The chain runs from the GUI API to the running application to its DI company, so the
            // client must already be open and logged in.
            Call(gui, "Connect", uiConnection);
            var application = Call(gui, "GetApplication", -1)!;
            Progress("Lấy công ty DI API từ SAP Business One");
            var company = Call(Get(application, "Company")!, "GetDICompany")!;
            var open = Convert.ToString(Get(company, "CompanyDB"), CultureInfo.InvariantCulture) ?? "";
            var wanted = connection.SchemaName ?? "";
            // An empty SchemaName skips the check. Otherwise the open company must match, ignoring
            // case, before it is cached; on a mismatch the next call tries again.
            if (wanted.Length > 0 && !string.Equals(open, wanted, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"SAP Business One đang mở công ty {open}, không phải {wanted}. Mở đúng công ty rồi làm lại.");
            _company = company;
            // _connect records the connection time only in the command that actually connected.
            _connect = watch.ElapsedMilliseconds;
            return company;
        }

        private (int, string) SqlRead(string payload)
        {
            using var request = JsonDocument.Parse(payload);
            // The payload must be an object with a "sql" string. If the property is missing,
            // GetProperty throws, and Run answers 500.
            var sql = request.RootElement.GetProperty("sql").GetString() ?? "";
            var company = Company();
            var recordset = Call(company, "GetBusinessObject", RecordsetType)!;
            try
            {
                var watch = Stopwatch.StartNew();
                Call(recordset, "DoQuery", sql);
                _queries++;
                _query += watch.ElapsedMilliseconds;
                watch.Restart();
                var fields = Get(recordset, "Fields")!;
                var count = Convert.ToInt32(Get(fields, "Count"), CultureInfo.InvariantCulture);
                // Column names are read once. If two columns share a name, the later one
                // overwrites the earlier in each row object.
                var names = Enumerable.Range(0, count).Select(i => Convert.ToString(Get(Call(fields, "Item", i)!, "Name"), CultureInfo.InvariantCulture) ?? "").ToList();
                var rows = new JsonArray();
                // For example, 3 rows of 4 columns add 3 to _rows and 12 to _cells, and the answer
                // is a JSON array of 3 objects.
                while (!Convert.ToBoolean(Get(recordset, "EoF"), CultureInfo.InvariantCulture))
                {
                    var row = new JsonObject();
                    for (var i = 0; i < count; i++)
                        row[names[i]] = Node(Get(Call(fields, "Item", i)!, "Value"));
                    rows.Add(row);
                    _rows++;
                    _cells += count;
                    Call(recordset, "MoveNext");
                }
                _read += watch.ElapsedMilliseconds;
                return (200, rows.ToJsonString());
            }
            finally
            {
                // The recordset is released even when DoQuery throws.
                Marshal.ReleaseComObject(recordset);
            }
        }

        /// <summary>
        /// A DateTime at midnight becomes date-only text such as "yyyy-MM-dd", and any other
        /// DateTime becomes second-precision text without a zone. Integer types are widened to
        /// long, floating types become decimal, and anything else becomes invariant text.
        /// </summary>
        private static JsonNode? Node(object? value) => value switch
        {
            null or DBNull => null,
            DateTime date => date.TimeOfDay == TimeSpan.Zero
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            string text => text,
            bool flag => flag,
            int or short or long or byte => JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
            double or float or decimal => JsonValue.Create(Convert.ToDecimal(value, CultureInfo.InvariantCulture)),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        private object Open(int type, string key)
        {
            // A fresh business object of the given type is created for each call; callers own it
            // and must release it.
            var item = Call(Company(), "GetBusinessObject", type)!;
            var keys = Keys(key);
            // The key values go out as separate arguments, so "TableName='OITM',FieldID=3" calls
            // GetByKey("OITM", 3). On a miss, the object is released before the throw so it does
            // not leak.
            if (!Convert.ToBoolean(Call(item, "GetByKey", keys), CultureInfo.InvariantCulture))
            {
                Marshal.ReleaseComObject(item);
                throw new KeyNotFoundException($"Không tìm thấy {key} trong SAP.");
            }
            return item;
        }

        /// <summary>Key values of a Service Layer key: 12, 'A1' or TableName='OITM',FieldID=3.</summary>
        private static object?[] Keys(string key)
            => key.Split(',').Select(part =>
            {
                // Only values are kept and the "Name=" part is dropped, so key parts must be
                // written in the order GetByKey expects.
                var value = part.Contains('=') ? part[(part.IndexOf('=') + 1)..] : part;
                value = value.Trim();
                // A quoted value is unquoted and doubled quotes are undone, so 'O''Neil' becomes
                // O'Neil. The length check keeps a lone quote as literal text.
                if (value.StartsWith('\'') && value.EndsWith('\'') && value.Length >= 2)
                    return (object?)value[1..^1].Replace("''", "'");
                // Integers go out as int (for example "12" becomes 12). Any other text is passed
                // unchanged.
                return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : value;
            }).ToArray();

        private (int, string) Read(int type, string key)
        {
            object item;
            try { item = Open(type, key); }
            catch (KeyNotFoundException ex) { return (404, Error(-2028, ex.Message)); }
            // GetAsXML output is turned into Service Layer shaped JSON by ToJson.
            try { return (200, ToJson(Convert.ToString(Call(item, "GetAsXML"), CultureInfo.InvariantCulture) ?? "")); }
            finally { Marshal.ReleaseComObject(item); }
        }

        private (int, string) Add(int type, string payload)
        {
            var company = Company();
            var item = Call(company, "GetBusinessObject", type)!;
            try
            {
                // An empty payload is treated as an empty object, so the object is added with no
                // properties set.
                using var document = JsonDocument.Parse(payload.Length == 0 ? "{}" : payload);
                Apply(item, document.RootElement);
                // A nonzero result from Add means failure, and the reason is read from the
                // company's last error.
                if (Convert.ToInt32(Call(item, "Add"), CultureInfo.InvariantCulture) != 0)
                    return Failed(company);
                // The new key is used to reload the same object so the 201 reply carries the full
                // saved object. If the key is empty or the reload fails, only the key is returned.
                var key = Convert.ToString(Call(company, "GetNewObjectKey"), CultureInfo.InvariantCulture) ?? "";
                if (key.Length > 0 && Convert.ToBoolean(Call(item, "GetByKey", Keys(key)), CultureInfo.InvariantCulture))
                    return (201, ToJson(Convert.ToString(Call(item, "GetAsXML"), CultureInfo.InvariantCulture) ?? ""));
                return (201, JsonSerializer.Serialize(new { Key = key }));
            }
            finally
            {
                Marshal.ReleaseComObject(item);
            }
        }

        private (int, string) Update(int type, string key, string payload)
        {
            object item;
            try { item = Open(type, key); }
            catch (KeyNotFoundException ex) { return (404, Error(-2028, ex.Message)); }
            try
            {
                using var document = JsonDocument.Parse(payload.Length == 0 ? "{}" : payload);
                // Apply writes only the properties present in the payload onto the loaded object,
                // so omitted properties and surplus existing lines keep their stored values.
                Apply(item, document.RootElement);
                return Convert.ToInt32(Call(item, "Update"), CultureInfo.InvariantCulture) == 0 ? (204, "") : Failed(Company());
            }
            finally
            {
                Marshal.ReleaseComObject(item);
            }
        }

        private (int, string) Remove(int type, string key)
        {
            object item;
            try { item = Open(type, key); }
            catch (KeyNotFoundException ex) { return (404, Error(-2028, ex.Message)); }
            try { return Convert.ToInt32(Call(item, "Remove"), CultureInfo.InvariantCulture) == 0 ? (204, "") : Failed(Company()); }
            finally { Marshal.ReleaseComObject(item); }
        }

        private (int, string) Act(int type, string key, string action)
        {
            object item;
            try { item = Open(type, key); }
            catch (KeyNotFoundException ex) { return (404, Error(-2028, ex.Message)); }
            // The action name from the path ("Close" or "Cancel") is called directly as the COM
            // method name.
            try { return Convert.ToInt32(Call(item, action), CultureInfo.InvariantCulture) == 0 ? (204, "") : Failed(Company()); }
            finally { Marshal.ReleaseComObject(item); }
        }

        /// <summary>
        /// A DI failure is answered as 400 in Service Layer error shape, using the company's last
        /// error code and description.
        /// </summary>
        private static (int, string) Failed(object company)
            => (400, Error(Convert.ToInt32(Call(company, "GetLastErrorCode"), CultureInfo.InvariantCulture),
                Convert.ToString(Call(company, "GetLastErrorDescription"), CultureInfo.InvariantCulture) ?? ""));

        /// <summary>
        /// Writes a Service Layer payload onto a DI API object: plain values through their property
        /// (enum names and dates converted by <see cref="DiComValue"/>), U_ fields through the user
        /// fields, arrays line by line into the matching collection, objects into the child object.
        /// </summary>
        private static void Apply(object target, JsonElement payload)
        {
            foreach (var property in payload.EnumerateObject())
            {
                var name = property.Name;
                var value = property.Value;
                // OData annotations such as "odata.metadata" and names starting with '@' are
                // skipped because they are not object properties.
                if (name.StartsWith("odata.", StringComparison.Ordinal) || name.StartsWith('@')) continue;
                switch (value.ValueKind)
                {
                    case JsonValueKind.Array:
                        // A known Service Layer name is mapped to its DI collection, for example
                        // DocumentLines to Lines; an unknown name is used as it stands.
                        var collection = Get(target, Collections.GetValueOrDefault(name, name))!;
                        var line = 0;
                        foreach (var element in value.EnumerateArray())
                        {
                            // Existing lines are written over in order; past them a new line is added.
                            if (line < Convert.ToInt32(Get(collection, "Count"), CultureInfo.InvariantCulture))
                                Call(collection, "SetCurrentLine", line);
                            else
                                Call(collection, "Add");
                            // The element's properties are written onto the collection object
                            // itself, which at that point stands for the current line.
                            Apply(collection, element);
                            line++;
                        }
                        break;
                    case JsonValueKind.Object:
                        // A nested JSON object is written into the child object returned by the
                        // property of the same name.
                        Apply(Get(target, name)!, value);
                        break;
                    // A JSON null is skipped, so a payload cannot clear a value by sending null.
                    case JsonValueKind.Null:
                    case JsonValueKind.Undefined:
                        break;
                    default:
                        var scalar = Scalar(value);
                        // User fields are set through UserFields.Fields.Item(name).Value with the
                        // raw scalar, so they bypass the DiComValue conversion used for ordinary
                        // properties.
                        if (name.StartsWith("U_", StringComparison.Ordinal))
                            Set(Call(Get(Get(target, "UserFields")!, "Fields")!, "Item", name)!, "Value", scalar);
                        else
                            Set(target, name, DiComValue.Convert(target, name, scalar!));
                        break;
                }
            }
        }

        /// <summary>
        /// Booleans become the text "tYES" or "tNO". Numbers that fit an int stay int (5), and
        /// others become double (2.5 or 3000000000).
        /// </summary>
        private static object? Scalar(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt32(out var whole) ? whole : value.GetDouble(),
            JsonValueKind.True => "tYES",
            JsonValueKind.False => "tNO",
            _ => null,
        };

        /// <summary>
        /// The object's DI API XML as Service Layer JSON: the first table gives the properties, every
        /// other table becomes an array of its rows.
        /// </summary>
        private static string ToJson(string xml)
        {
            var result = new JsonObject();
            // An empty XML string or XML without a BO element gives "{}".
            if (xml.Length == 0) return result.ToJsonString();
            var bo = XDocument.Parse(xml).Descendants("BO").FirstOrDefault();
            if (bo is null) return result.ToJsonString();
            var first = true;
            // AdmInfo is skipped, so the first remaining table supplies the top-level properties.
            foreach (var table in bo.Elements().Where(t => t.Name.LocalName != "AdmInfo"))
            {
                var rows = table.Elements("row").Select(Row).ToList();
                if (first)
                {
                    first = false;
                    foreach (var (name, node) in rows.FirstOrDefault() ?? new JsonObject())
                        result[name] = node?.DeepClone();
                    continue;
                }
                var array = new JsonArray();
                foreach (var row in rows) array.Add(row);
                // Underscores are removed from the table name and the result is mapped back
                // through Collections, so a table named Addresses becomes BPAddresses; a name with
                // no entry stays as it is.
                var collection = table.Name.LocalName.Replace("_", "", StringComparison.Ordinal);
                result[Collections.FirstOrDefault(c => c.Value == collection).Key ?? collection] = array;
            }
            return result.ToJsonString();
        }

        private static JsonObject Row(XElement row)
        {
            var result = new JsonObject();
            foreach (var field in row.Elements())
            {
                var text = field.Value;
                // Only fields listed in Numbers become JSON numbers, and only when their text
                // parses; for example, DocTotal "150.5" becomes 150.5, while every other field,
                // empty ones included, stays text.
                result[field.Name.LocalName] = Numbers.Contains(field.Name.LocalName)
                    && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
                    ? JsonValue.Create(number)
                    : JsonValue.Create(text);
            }
            return result;
        }

        public void Dispose()
        {
            // Dispose can be called more than once (Logout and then the end of input), and the
            // second call does nothing.
            if (_company is null) return;
            try { Marshal.ReleaseComObject(_company); }
            catch (ArgumentException) { }
            _company = null;
        }
    }
}
