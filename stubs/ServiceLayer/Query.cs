// Stand-in for the Service Layer's OData query options: $filter (eq ne gt ge lt le, and or not,
// parentheses, startswith endswith contains substringof tolower toupper trim length year month day,
// string / number / date / true / false / null literals), $select, $orderby, $top, $skip,
// $inlinecount and the paging of a set with odata.nextLink.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceLayerStandIn;

public abstract record Node;
public sealed record Lit(object? Value) : Node;
public sealed record Prop(string Path) : Node;
public sealed record Call(string Name, List<Node> Args) : Node;
public sealed record Bin(string Op, Node Left, Node Right) : Node;
public sealed record Not(Node Operand) : Node;

/// <summary>The query options of one GET, checked against the set's type.</summary>
public sealed class QueryOptions
{
    public Node? Filter { get; init; }
    public List<(string Path, bool Descending)> Order { get; init; } = [];
    public List<string>? Select { get; init; }
    public int? Top { get; init; }
    public int Skip { get; init; }
    public bool InlineCount { get; init; }
    /// <summary>The options as received (still URL-encoded), kept for the next link.</summary>
    public List<string> Raw { get; init; } = [];

    public static QueryOptions Parse(string rawQuery, TypeDef type)
    {
        var raw = rawQuery.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).ToList();
        string? Get(string name) => raw.Select(p => p.Split('=', 2)).Where(p => Uri.UnescapeDataString(p[0]) == name)
            .Select(p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "").LastOrDefault();
        int? Int(string name)
        {
            var text = Get(name);
            if (text is null) return null;
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                ? n : throw Fail.Bad($"Invalid value '{text}' for {name}.");
        }
        var filterText = Get("$filter");
        var filter = string.IsNullOrWhiteSpace(filterText) ? null : new FilterParser(filterText).Parse();
        if (filter != null) Check(filter, type);
        var select = Get("$select") is { Length: > 0 } s ? s.Split(',').Select(x => x.Trim().Split('/')[0]).Where(x => x.Length > 0).Distinct().ToList() : null;
        foreach (var name in select ?? []) Known(type, name);
        var order = new List<(string, bool)>();
        foreach (var part in (Get("$orderby") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Known(type, words[0]);
            order.Add((words[0], words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase)));
        }
        return new QueryOptions
        {
            Filter = filter, Select = select, Order = order, Top = Int("$top"), Skip = Int("$skip") ?? 0,
            InlineCount = Get("$inlinecount") == "allpages", Raw = raw,
        };
    }

    static void Known(TypeDef type, string path)
    {
        var name = path.Split('/')[0];
        if (type.Find(name) is null) throw Fail.Bad($"Property '{name}' of '{type.Name}' is invalid.");
    }

    static void Check(Node node, TypeDef type)
    {
        switch (node)
        {
            case Prop p: Known(type, p.Path); break;
            case Call c: c.Args.ForEach(a => Check(a, type)); break;
            case Bin b: Check(b.Left, type); Check(b.Right, type); break;
            case Not n: Check(n.Operand, type); break;
        }
    }

    /// <summary>The rows that pass the filter, in the asked order.</summary>
    public List<JsonObject> Apply(IEnumerable<JsonObject> rows)
    {
        var list = rows.Where(r => Filter is null || Eval(Filter, r) is true).ToList();
        if (Order.Count > 0)
        {
            list.Sort((a, b) =>
            {
                foreach (var (path, descending) in Order)
                {
                    var c = Sort(Value(a, path), Value(b, path));
                    if (c != 0) return descending ? -c : c;
                }
                return 0;
            });
        }
        return list;
    }

    /// <summary>The link to the next page: the same options, the next $skip and what is left of $top.</summary>
    public string NextLink(string set, int taken)
    {
        var kept = Raw.Where(p => !p.StartsWith("$skip=", StringComparison.Ordinal) && !p.StartsWith("$top=", StringComparison.Ordinal)).ToList();
        kept.Add("$skip=" + (Skip + taken).ToString(CultureInfo.InvariantCulture));
        if (Top is { } top) kept.Add("$top=" + (top - taken).ToString(CultureInfo.InvariantCulture));
        return set + "?" + string.Join("&", kept);
    }

    public static object? Value(JsonObject row, string path)
    {
        JsonNode? node = row;
        foreach (var part in path.Split('/')) node = (node as JsonObject)?[part];
        return node is JsonValue v ? Plain(v) : null;
    }

    static object? Plain(JsonValue v)
    {
        if (v.TryGetValue<string>(out var s)) return s;
        if (v.TryGetValue<bool>(out var b)) return b;
        return J.Num(v);
    }

    public static object? Eval(Node node, JsonObject row) => node switch
    {
        Lit l => l.Value,
        Prop p => Value(row, p.Path),
        Not n => Eval(n.Operand, row) is not true,
        Bin { Op: "and" } b => Eval(b.Left, row) is true && Eval(b.Right, row) is true,
        Bin { Op: "or" } b => Eval(b.Left, row) is true || Eval(b.Right, row) is true,
        Bin b => Compare(b.Op, Eval(b.Left, row), Eval(b.Right, row)),
        Call c => Function(c.Name, c.Args.Select(a => Eval(a, row)).ToList()),
        _ => null,
    };

    static object? Function(string name, List<object?> args)
    {
        string? Text(int i) => i < args.Count ? args[i] switch { null => null, string s => s, decimal d => d.ToString(CultureInfo.InvariantCulture), var o => o.ToString() } : null;
        int? Part(Func<DateTime, int> part) => Text(0) is { } t && DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? part(d) : null;
        return name.ToLowerInvariant() switch
        {
            "startswith" => Text(0) is { } a && Text(1) is { } b && a.StartsWith(b, StringComparison.Ordinal),
            "endswith" => Text(0) is { } a && Text(1) is { } b && a.EndsWith(b, StringComparison.Ordinal),
            "contains" => Text(0) is { } a && Text(1) is { } b && a.Contains(b, StringComparison.Ordinal),
            "substringof" => Text(1) is { } a && Text(0) is { } b && a.Contains(b, StringComparison.Ordinal),
            "tolower" => Text(0)?.ToLowerInvariant(),
            "toupper" => Text(0)?.ToUpperInvariant(),
            "trim" => Text(0)?.Trim(),
            "length" => Text(0) is { } a ? a.Length : null,
            "year" => Part(d => d.Year),
            "month" => Part(d => d.Month),
            "day" => Part(d => d.Day),
            _ => throw Fail.Bad($"Function '{name}' is not supported."),
        };
    }

    static bool Compare(string op, object? left, object? right)
    {
        if (left is null || right is null)
        {
            var same = left is null && right is null;
            return op switch { "eq" => same, "ne" => !same, _ => false };
        }
        var c = Order3(left, right);
        if (c is null) return op == "ne";
        return op switch
        {
            "eq" => c == 0, "ne" => c != 0, "gt" => c > 0, "ge" => c >= 0, "lt" => c < 0, "le" => c <= 0,
            _ => throw Fail.Bad($"Operator '{op}' is not supported."),
        };
    }

    static int Sort(object? a, object? b) => a is null ? (b is null ? 0 : -1) : b is null ? 1 : Order3(a, b) ?? 0;

    /// <summary>Numbers compare as numbers, dates as dates (a date without time is midnight), other text ordinally.</summary>
    static int? Order3(object a, object b)
    {
        decimal? Number(object o) => o switch
        {
            decimal d => d,
            int i => i,
            string s when decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) => p,
            _ => null,
        };
        if (a is decimal or int || b is decimal or int)
            return Number(a) is { } x && Number(b) is { } y ? x.CompareTo(y) : null;
        if (a is bool p && b is bool q) return p.CompareTo(q);
        if (a is string s && b is string t)
            return IsDate(s) && IsDate(t) ? string.CompareOrdinal(Moment(s), Moment(t)) : string.CompareOrdinal(s, t);
        return null;
    }

    static bool IsDate(string s) => s.Length >= 10 && char.IsAsciiDigit(s[0]) && s[4] == '-' && s[7] == '-';
    static string Moment(string s) => (s.Length > 10 ? s[..10] + "T" + s[11..].TrimEnd('Z') : s + "T00:00:00").PadRight(19, '0')[..19];
}

/// <summary>Parses the text of $filter into nodes.</summary>
sealed class FilterParser(string text)
{
    int _at;

    public Node Parse()
    {
        var node = Or();
        Space();
        if (_at < text.Length) throw Fail.Bad($"Syntax error in $filter at position {_at}: '{text[_at..]}'.");
        return node;
    }

    Node Or()
    {
        var left = And();
        while (Word("or")) left = new Bin("or", left, And());
        return left;
    }

    Node And()
    {
        var left = Unary();
        while (Word("and")) left = new Bin("and", left, Unary());
        return left;
    }

    Node Unary() => Word("not") ? new Not(Unary()) : Comparison();

    Node Comparison()
    {
        var left = Primary();
        foreach (var op in new[] { "eq", "ne", "gt", "ge", "lt", "le" })
            if (Word(op)) return new Bin(op, left, Primary());
        return left;
    }

    Node Primary()
    {
        Space();
        if (_at >= text.Length) throw Fail.Bad("Unexpected end of $filter.");
        var c = text[_at];
        if (c == '(')
        {
            _at++;
            var inner = Or();
            Expect(')');
            return inner;
        }
        if (c == '\'') return new Lit(Quoted());
        if (char.IsAsciiDigit(c) || c == '-')
        {
            var start = _at;
            _at++;
            while (_at < text.Length && (char.IsAsciiLetterOrDigit(text[_at]) || text[_at] is '.' or '-' or ':' or '+')) _at++;
            var token = text[start.._at];
            if (token.Length >= 10 && token[4] == '-' && token[7] == '-') return new Lit(token);
            return decimal.TryParse(token.TrimEnd('m', 'M', 'd', 'D', 'f', 'F', 'L', 'l'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                ? new Lit(n) : throw Fail.Bad($"Invalid number '{token}' in $filter.");
        }
        if (char.IsAsciiLetter(c) || c is '_' or '$')
        {
            var start = _at;
            while (_at < text.Length && (char.IsAsciiLetterOrDigit(text[_at]) || text[_at] is '_' or '/' or '.' or '$')) _at++;
            var name = text[start.._at];
            if (_at < text.Length && text[_at] == '\'' && name is "datetime" or "datetimeoffset" or "guid" or "time") return new Lit(Quoted());
            switch (name)
            {
                case "true": return new Lit(true);
                case "false": return new Lit(false);
                case "null": return new Lit(null);
            }
            Space();
            if (_at < text.Length && text[_at] == '(')
            {
                _at++;
                var args = new List<Node>();
                Space();
                if (_at < text.Length && text[_at] == ')') _at++;
                else
                {
                    do args.Add(Or()); while (Take(','));
                    Expect(')');
                }
                return new Call(name, args);
            }
            return new Prop(name);
        }
        throw Fail.Bad($"Syntax error in $filter at position {_at}: '{text[_at..]}'.");
    }

    string Quoted()
    {
        var builder = new StringBuilder();
        _at++;
        while (true)
        {
            if (_at >= text.Length) throw Fail.Bad("Unterminated string literal in $filter.");
            if (text[_at] == '\'')
            {
                if (_at + 1 < text.Length && text[_at + 1] == '\'') { builder.Append('\''); _at += 2; continue; }
                _at++;
                return builder.ToString();
            }
            builder.Append(text[_at++]);
        }
    }

    void Space()
    {
        while (_at < text.Length && char.IsWhiteSpace(text[_at])) _at++;
    }

    bool Take(char c)
    {
        Space();
        if (_at < text.Length && text[_at] == c) { _at++; return true; }
        return false;
    }

    void Expect(char c)
    {
        if (!Take(c)) throw Fail.Bad($"'{c}' expected in $filter at position {_at}.");
    }

    bool Word(string word)
    {
        Space();
        var end = _at + word.Length;
        if (end > text.Length || string.CompareOrdinal(text, _at, word, 0, word.Length) != 0) return false;
        if (end < text.Length && (char.IsAsciiLetterOrDigit(text[end]) || text[end] == '_')) return false;
        if (word == "not" && end < text.Length && text[end] != ' ' && text[end] != '(') return false;
        _at = end;
        return true;
    }
}
