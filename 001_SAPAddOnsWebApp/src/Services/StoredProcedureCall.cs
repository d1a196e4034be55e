using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Allow-list parser for the one call shape the PLST IMPORT form may run:
///   EXEC [schema.]&lt;proc&gt; &lt;fixed-value arguments&gt;     (SQL Server)
///   CALL  schema.&lt;proc&gt;(&lt;fixed-value arguments&gt;)      (SAP HANA)
/// Arguments are plain constants (string / number / NULL [/ DEFAULT / TRUE /
/// FALSE]), optionally bound by name - never identifiers or sub-calls, and never
/// with a trailing comment. Nothing is rejected silently: a command outside the shape
/// is refused with an explanation. Procedure names are validated separately by
/// <see cref="EnsureUserProcedureAsync"/> against the object inventory of the
/// selected Company database.
/// </summary>
public static partial class StoredProcedureCall
{
    public sealed record Parsed(
        string CommandText, string QualifiedName, string Schema, string Procedure);

    // Every lexical unit of the accepted first token. "[" is deliberately not a
    // symbol, so no spelling of a sub-call survives tokenization.
    [GeneratedRegex(@"\G\s*(?:(?<str>[Nn]?'(?:[^']|'')*')|(?<qid>""(?:[^""]|"""")+"")|(?<bid>\[(?:[^\]]|\]\])+\])|(?<num>[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?)|(?<var>@[A-Za-z_][A-Za-z0-9_@#$]*)|(?<word>[A-Za-z_][A-Za-z0-9_#$]*)|(?<sym>=>|[(),.=;?]))")]
    private static partial Regex TokenPattern();

    public static Parsed Parse(string? dbType, string? text)
    {
        var sql = dbType == "SQL";
        var example = sql
            ? "EXEC dbo.SP_IMPORT_DOCUMENT 'tham số', 1"
            : "CALL \"SCHEMA\".\"SP_IMPORT_DOCUMENT\"('tham số', 1)";
        var tokens = Tokenize(text ?? "", example);
        var position = 0;

        if (!IsWord(Peek(), sql ? new[] { "EXEC", "EXECUTE" } : new[] { "CALL" })) throw BadShape();
        position++;

        var nameParts = new List<Token>();
        while (true)
        {
            var part = Peek();
            // SQL Server names allow bracketed parts and HANA names allow double-quoted parts. The
            // other quoting style is a shape error.
            if (part == null || (part.Kind != "word" && part.Kind != (sql ? "bid" : "qid"))) throw BadShape();
            nameParts.Add(part);
            position++;
            if (!IsSymbol(Peek(), ".")) break;
            position++;
        }
        // Three- and four-part names would reach other databases or servers, so they are refused.
        if (nameParts.Count > 2) throw new ArgumentException(
            "Chỉ hỗ trợ tên dạng schema.procedure trong database của company. Ví dụ: " + example);
        // HANA requires an explicit schema, so exactly two name parts are needed.
        if (!sql && nameParts.Count != 2) throw new ArgumentException(
            "Ghi rõ schema của stored procedure. Ví dụ: " + example);

        var arguments = new List<string>();
        if (sql)
        {
            // For EXEC, having no arguments is valid, whether the command ends directly or ends
            // with ";".
            if (Peek() != null && !IsSymbol(Peek(), ";"))
            {
                arguments.Add(NamedOrPositional());
                while (IsSymbol(Peek(), ",")) { position++; arguments.Add(NamedOrPositional()); }
            }
        }
        else
        {
            if (!IsSymbol(Peek(), "(")) throw BadShape();
            position++;
            if (!IsSymbol(Peek(), ")"))
            {
                arguments.Add(NamedOrPositional());
                while (IsSymbol(Peek(), ",")) { position++; arguments.Add(NamedOrPositional()); }
            }
            if (!IsSymbol(Peek(), ")")) throw BadShape();
            position++;
        }

        // One optional trailing ";" is allowed. Any token after it means a second statement and
        // fails the count check.
        if (IsSymbol(Peek(), ";")) position++;
        // Every token must have been consumed, so trailing text such as a second call is refused.
        if (position != tokens.Count) throw BadShape();

        // Unquoted SQL Server names keep their case, while unquoted HANA names are upper-cased,
        // matching how HANA folds unquoted identifiers. This means "call sys.x" still meets the
        // SYS schema check below.
        var names = nameParts.Select(p => Unquote(p, sql)).ToList();
        var schema = names.Count == 2 ? names[0] : "";
        var procedure = names[^1];
        // A system procedure is out of scope for a business tool. On HANA the
        // schema tests cover SYS, PUBLIC and the _SYS* schemas; on SQL Server
        // system procedures are refused by EnsureUserProcedureAsync.
        var isHanaSystem = schema == "SYS" || schema == "PUBLIC"
            || schema.StartsWith("_SYS", StringComparison.Ordinal);
        if (!sql && isHanaSystem) throw new ArgumentException(
            "Không hỗ trợ gọi system procedure của HANA. Dùng stored procedure trong schema của bạn.");

        // The command is rebuilt from token text rather than copied from the input. Whitespace and
        // anything outside the tokens is dropped, and arguments are rejoined with ", ".
        var qualified = string.Join(".", nameParts.Select(p => p.Text));
        var commandText = sql
            ? $"EXEC {qualified}{(arguments.Count > 0 ? " " + string.Join(", ", arguments) : "")}"
            : $"CALL {qualified}({string.Join(", ", arguments)})";
        // Each part is re-bracketed with "]" doubled, so OBJECT_ID sees a one- or two-part name,
        // never three or four. For example, a procedure named a]b becomes [a]]b].
        var qualifiedName = string.Join(".", names.Select(n => "[" + n.Replace("]", "]]") + "]"));
        return new Parsed(commandText, qualifiedName, schema, procedure);

        Token? Peek() =>
            position < tokens.Count ? tokens[position] : null;

        ArgumentException BadShape() => new ArgumentException(
            "Chỉ chấp nhận một lệnh " + (sql ? "EXEC" : "CALL") +
            " gọi stored procedure với tham số là giá trị cố định (chuỗi, số, NULL). " +
            "Không hỗ trợ nhiều lệnh, comment hoặc biểu thức. Ví dụ: " + example);

        string ArgumentToken()
        {
            var token = Peek() ?? throw BadShape();
            position++;
            if (token.Kind is "str" or "num") return token.Text;
            if (IsWord(token, "NULL")) return "NULL";
            if (sql && IsWord(token, "DEFAULT")) return "DEFAULT";
            // TRUE and FALSE are normalised to upper case so that the output text is fixed.
            if (!sql && IsWord(token, "TRUE", "FALSE")) return token.Text.ToUpperInvariant();
            // HANA: '?' is passed through as a fixed parameter marker.
            if (!sql && IsSymbol(token, "?")) return "?";
            // HANA typed literal: '<word> <string literal>' (DATE '2010-10-10').
            // The value stays a fixed string - no identifier, no sub-call, no expression.
            if (!sql && IsWord(token, "DATE", "TIME", "TIMESTAMP", "SECONDDATE")
                && Peek()?.Kind == "str")
                return token.Text.ToUpperInvariant() + " " + tokens[position++].Text;
            throw BadShape();
        }

        string NamedOrPositional()
        {
            // SQL Server named binding is "@name = value". It needs both a var token and a
            // following "=", otherwise the token is parsed as a positional value.
            if (sql && Peek()?.Kind == "var" && position + 1 < tokens.Count
                && IsSymbol(tokens[position + 1], "="))
            {
                var name = tokens[position].Text;
                position += 2;
                return name + " = " + ArgumentToken();
            }
            // HANA CALL has no SQL Server '=' named binding and no ':=' form.
            // '=>' is the argument-name binder, accepted together with a plain
            // identifier or quoted-identifier name.
            if (!sql && Peek()?.Kind is "word" or "qid"
                && position + 1 < tokens.Count && IsSymbol(tokens[position + 1], "=>"))
            {
                var name = tokens[position].Text;
                position += 2;
                return name + " => " + ArgumentToken();
            }
            return ArgumentToken();
        }
    }

    /// <summary>
    /// Kind is the regex group name: str, qid, bid, num, var, word or sym.
    /// </summary>
    private sealed record Token(string Kind, string Text);

    private static bool IsWord(Token? token, params string[] words) =>
        token?.Kind == "word" && words.Any(w => w.Equals(token.Text, StringComparison.OrdinalIgnoreCase));

    private static bool IsSymbol(Token? token, string symbol) =>
        token?.Kind == "sym" && token.Text == symbol;

    private static string Unquote(Token token, bool sql) => token.Kind switch
    {
        "bid" => token.Text[1..^1].Replace("]]", "]"),
        "qid" => token.Text[1..^1].Replace("\"\"", "\""),
        _ => sql ? token.Text : token.Text.ToUpperInvariant(),
    };

    private static List<Token> Tokenize(string text, string example)
    {
        var result = new List<Token>();
        var source = text.Trim();
        var index = 0;
        while (index < source.Length)
        {
            var match = TokenPattern().Match(source, index);
            // A zero-length or failed match at the current index stops the loop from stalling. Any
            // character that no alternative covers, such as "-", "/" or "*", ends parsing here,
            // which is how comments are refused.
            if (!match.Success || match.Length == 0)
                throw new ArgumentException(
                    $"Lệnh gọi stored procedure có ký tự hoặc cú pháp không được hỗ trợ (vị trí {index + 1}). " +
                    $"Không dùng comment hoặc nhiều lệnh. Ví dụ: {example}");
            // Group 0 is the whole match, so it is skipped. The first successful named group gives
            // the token kind. Exactly one alternative matches at each position, because the group
            // names are distinct.
            var token = match.Groups.Cast<Group>().Skip(1).First(g => g.Success);
            result.Add(new Token(token.Name, token.Value));
            // The regex is anchored with \G, so each match starts exactly at index. This means no
            // characters are ever skipped between tokens.
            index = match.Index + match.Length;
        }
        return result;
    }

    /// <summary>
    /// Proves the parsed procedure is a USER procedure of the connected Company
    /// database (user objects only, never system procedures or objects of other
    /// databases).
    /// </summary>
    public static async Task EnsureUserProcedureAsync(DbConnection connection, Parsed call, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Only one matching row, with is_ms_shipped = 0, counts as a user procedure. OBJECT_ID
        // returns NULL for a missing object, which gives a count of 0.
        command.CommandText =
            "SELECT COUNT(*) FROM sys.procedures WHERE object_id = OBJECT_ID(@name) AND is_ms_shipped = 0";
        var name = command.CreateParameter();
        name.ParameterName = "@name";
        // The name is passed as a parameter, never spliced into the query text.
        name.Value = call.QualifiedName;
        command.Parameters.Add(name);
        // Any count other than exactly 1 is refused.
        var found = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
        if (found != 1) throw new ArgumentException(
            $"Không tìm thấy stored procedure '{call.Procedure}' do người dùng tạo trong database của company. " +
            "Không hỗ trợ system procedure hoặc procedure ở database khác.");
    }
}
