// Stand-in for Sap.Data.Hana.HanaCommand: HANA SQL run through Npgsql. HANA binds "?" markers by
// position, so they become $1, $2, ... in order; a HANA "CALL proc(args)" that returns rows becomes
// "SELECT * FROM proc(args)" (the stand-in database holds such procedures as set-returning functions).
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace Sap.Data.Hana;

public sealed class HanaCommand : DbCommand
{
    private HanaConnection? _connection;
    private readonly HanaParameterCollection _parameters = new();

    public HanaCommand() { }

    public HanaCommand(string commandText) => CommandText = commandText;

    public HanaCommand(string commandText, HanaConnection connection)
    {
        CommandText = commandText;
        _connection = connection;
    }

    [AllowNull]
    public override string CommandText { get; set; } = "";
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }

    public new HanaConnection? Connection { get => _connection; set => _connection = value; }
    protected override DbConnection? DbConnection { get => _connection; set => _connection = (HanaConnection?)value; }
    protected override DbParameterCollection DbParameterCollection => _parameters;
    public new HanaParameterCollection Parameters => _parameters;
    protected override DbTransaction? DbTransaction { get; set; }

    public new HanaParameter CreateParameter() => new();
    protected override DbParameter CreateDbParameter() => new HanaParameter();

    /// <summary>
    /// Both are empty in this stub: Cancel never stops a running command and Prepare prepares
    /// nothing, where a provider's DbCommand asks the server to cancel or to prepare the statement.
    /// </summary>
    public override void Cancel() { }
    public override void Prepare() { }

    /// <summary>The Npgsql command for this HANA text: "?" markers numbered in order, CALL as a row source.</summary>
    private NpgsqlCommand Build()
    {
        if (_connection == null) throw new InvalidOperationException("HanaCommand has no connection.");
        // CommandType is ignored here, so text set with CommandType.StoredProcedure is still sent
        // as SQL, not as a procedure name.
        var sql = Positional(CommandText, out var positional);
        var call = Regex.Match(sql, @"^\s*CALL\s+(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (call.Success) sql = "SELECT * FROM " + HanaName(call.Groups[1].Value);
        var command = new NpgsqlCommand(sql, _connection.Inner) { CommandTimeout = CommandTimeout };
        if (DbTransaction is NpgsqlTransaction transaction) command.Transaction = transaction;
        // Only each value reaches Npgsql, plus the name without a leading ':' or '@' when no '?'
        // was found; Direction, DbType and Size are dropped, so output parameters stay unset,
        // unlike the HANA provider.
        foreach (HanaParameter parameter in _parameters)
        {
            var value = parameter.Value ?? DBNull.Value;
            command.Parameters.Add(positional
                ? new NpgsqlParameter { Value = value }
                : new NpgsqlParameter(parameter.ParameterName.TrimStart(':', '@'), value));
        }
        return command;
    }

    /// <summary>
    /// The procedure name of a CALL as HANA reads it: unquoted parts are upper case (HANA folds
    /// them up, PostgreSQL down), so they are quoted in upper case; quoted parts stay as written.
    /// </summary>
    internal static string HanaName(string call)
    {
        var open = call.IndexOf('(');
        var name = open < 0 ? call : call[..open];
        var parts = Regex.Matches(name, @"\s*(""(?:[^""]|"""")+""|[^."".\s]+)\s*(\.|$)");
        if (parts.Count == 0 || string.Concat(parts.Select(p => p.Value)).Length != name.Length) return call;
        var quoted = string.Join(".", parts.Select(p => p.Groups[1].Value.StartsWith('"')
            ? p.Groups[1].Value
            : "\"" + p.Groups[1].Value.ToUpperInvariant() + "\""));
        return quoted + (open < 0 ? "" : call[open..]);
    }

    /// <summary>Numbers the "?" markers outside quoted text and identifiers.</summary>
    internal static string Positional(string sql, out bool any)
    {
        var text = new StringBuilder(sql.Length + 8);
        var number = 0;
        char quote = '\0';
        foreach (var c in sql)
        {
            if (quote != '\0') { if (c == quote) quote = '\0'; text.Append(c); continue; }
            if (c is '\'' or '"') { quote = c; text.Append(c); continue; }
            if (c == '?') { text.Append('$').Append(++number); continue; }
            text.Append(c);
        }
        any = number > 0;
        return text.ToString();
    }

    public override int ExecuteNonQuery() { using var command = Build(); return command.ExecuteNonQuery(); }

    public override object? ExecuteScalar() { using var command = Build(); return command.ExecuteScalar(); }

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        await using var command = Build();
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        await using var command = Build();
        return await command.ExecuteScalarAsync(cancellationToken);
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        var command = Build();
        return new HanaDataReader(command.ExecuteReader(behavior), command);
    }

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        var command = Build();
        return new HanaDataReader(await command.ExecuteReaderAsync(behavior, cancellationToken), command);
    }

    public new HanaDataReader ExecuteReader() => (HanaDataReader)ExecuteDbDataReader(CommandBehavior.Default);
}
