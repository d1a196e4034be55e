using System.Data.Common;
using Microsoft.Data.SqlClient;
using Sap.Data.Hana;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Read access to one company database: its server type (HANA or SQL), server (HANA "host:port"),
/// the company database / schema and the database account.
/// </summary>
public sealed class SapConnectionSettings
{
    public string DbType { get; set; } = "";
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>SQL Server only: accept the server's certificate without checking it.</summary>
    public bool TrustServerCertificate { get; set; }
}

/// <summary>Mở kết nối tới database của công ty theo loại máy chủ (SQL Server hoặc SAP HANA).</summary>
public static class SapDatabaseConnection
{
    /// <summary>
    /// A new, unopened connection: SQL Server with the company database as initial catalog, or HANA
    /// with the company schema as current schema.
    /// </summary>
    public static DbConnection Create(SapConnectionSettings settings)
    {
        switch ((settings.DbType ?? "").Trim().ToUpperInvariant())
        {
            case "SQL":
                return new SqlConnection(new SqlConnectionStringBuilder
                {
                    DataSource = settings.Server,
                    InitialCatalog = settings.Database,
                    UserID = settings.UserName,
                    Password = settings.Password,
                    TrustServerCertificate = settings.TrustServerCertificate,
                }.ConnectionString);
            case "HANA":
                var hana = new DbConnectionStringBuilder
                {
                    ["Server"] = settings.Server,
                    ["UserName"] = settings.UserName,
                    ["Password"] = settings.Password,
                };
                if (settings.Database.Length > 0) hana["CurrentSchema"] = settings.Database;
                return new HanaConnection(hana.ConnectionString);
            default:
                throw new ArgumentException($"Loại DB '{settings.DbType}' không hỗ trợ; chọn HANA hoặc SQL.");
        }
    }
}
