// Stand-in for Sap.Data.Hana.HanaConnection (the SAP HANA client is not served by NuGet): a DbConnection
// that hands on to Npgsql. The HANA connection string (Server=host:port;UserName=..;Password=..;
// CurrentSchema=..) becomes an Npgsql one; the HANA current schema is PostgreSQL's search_path.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Npgsql;

namespace Sap.Data.Hana;

public sealed class HanaConnection : DbConnection
{
    private string _connectionString = "";
    internal NpgsqlConnection Inner { get; private set; } = new();

    public HanaConnection() { }

    public HanaConnection(string connectionString) => ConnectionString = connectionString;

    [AllowNull]
    public override string ConnectionString
    {
        get => _connectionString;
        set { _connectionString = value ?? ""; Inner = new NpgsqlConnection(ToNpgsql(_connectionString)); }
    }

    /// <summary>Maps the HANA keys onto Npgsql's; the schema becomes the search path.</summary>
    internal static string ToNpgsql(string hana)
    {
        var source = new DbConnectionStringBuilder { ConnectionString = hana };
        var target = new NpgsqlConnectionStringBuilder();
        foreach (string key in source.Keys)
        {
            var value = Convert.ToString(source[key]) ?? "";
            switch (key.ToLowerInvariant())
            {
                case "server":
                    var colon = value.LastIndexOf(':');
                    target.Host = colon > 0 ? value[..colon] : value;
                    if (colon > 0 && int.TryParse(value[(colon + 1)..], out var port)) target.Port = port;
                    break;
                case "username": case "user id": case "uid": case "user": target.Username = value; break;
                case "password": case "pwd": target.Password = value; break;
                // Quoted: PostgreSQL folds an unquoted search_path entry to lower case, while a HANA
                // schema name is used as written.
                case "currentschema": target.SearchPath = "\"" + value.Replace("\"", "\"\"") + "\""; break;
                case "databasename": case "database": target.Database = value; break;
                case "connect timeout": case "connecttimeout": case "timeout":
                    if (int.TryParse(value, out var seconds)) target.Timeout = seconds; break;
            }
        }
        if (string.IsNullOrEmpty(target.Database))
            target.Database = Environment.GetEnvironmentVariable("HANA_STANDIN_DATABASE") ?? "sapb1";
        return target.ConnectionString;
    }

    public override string Database => Inner.Database;
    public override string DataSource => Inner.DataSource;
    public override string ServerVersion => Inner.State == ConnectionState.Open ? Inner.ServerVersion : "";
    public override ConnectionState State => Inner.State;

    public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
    public override void Close() => Inner.Close();
    public override void Open() => Inner.Open();
    public override Task OpenAsync(CancellationToken cancellationToken) => Inner.OpenAsync(cancellationToken);

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);

    protected override DbCommand CreateDbCommand() => new HanaCommand { Connection = this };

    protected override void Dispose(bool disposing)
    {
        if (disposing) Inner.Dispose();
        base.Dispose(disposing);
    }
}
