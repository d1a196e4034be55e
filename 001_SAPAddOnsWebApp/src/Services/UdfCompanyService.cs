using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Công ty trên từng máy chủ database đã lưu, kèm các kết nối (cách ghi) đã có cho từng công ty, để chọn
/// công ty ở màn UDF. Máy chủ không đọc được danh sách công ty vẫn hiện, với các công ty đã khai trong
/// kết nối.
/// </summary>
public sealed class UdfCompanyService(DbConfigurationService configurations)
{
    /// <summary>
    /// Máy chủ viết theo một cách để so sánh: bỏ khoảng trắng, tiền tố giao thức (https://), tiền tố
    /// NDB@ của HANA, phần đường dẫn và dấu chấm cuối, chữ thường. Cổng và instance được giữ nguyên.
    /// </summary>
    public static string NormalizeHost(string? host)
    {
        var value = (host ?? "").Trim();
        var scheme = value.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
            value = value[(scheme + 3)..];
        if (value.StartsWith("NDB@", StringComparison.OrdinalIgnoreCase))
            value = value[4..];
        var path = value.IndexOf('/');
        if (path >= 0)
            value = value[..path];
        return value.TrimEnd('.').ToLowerInvariant();
    }

    public async Task<UdfCompanyListResponse> GetCompaniesAsync(CancellationToken cancellationToken)
    {
        var response = new UdfCompanyListResponse();
        var databases = configurations.GetDatabases(true);
        var connections = configurations.GetServiceLayers();
        var names = configurations.GetCompanyNames();
        var placed = new HashSet<ServiceLayerConfiguration>(ReferenceEqualityComparer.Instance);

        foreach (var database in databases)
        {
            // A connection belongs to the database it names; without one, to the database of the same
            // environment and host (as DbConfigurationService.ResolveDatabase matches them).
            var linked = connections.Where(c => !placed.Contains(c) && ((c.DbConfigurationId ?? "").Length > 0
                ? c.DbConfigurationId == database.Id
                : Same(c.Environment, database.Environment) && Same(c.Host, database.Host))).ToList();
            placed.UnionWith(linked);
            var server = new UdfCompanyServer
            {
                Id = database.Id ?? "",
                Environment = database.Environment ?? "",
                Host = database.Host ?? "",
                DbType = database.DbType ?? "",
            };
            try
            {
                foreach (var (schema, name) in await CompanyDiscoveryService.ListCompaniesAsync(database, cancellationToken))
                {
                    server.Companies.Add(new UdfCompany
                    {
                        SchemaName = schema,
                        Name = string.IsNullOrWhiteSpace(name) ? StoredName(names, database.Host, schema) : name.Trim(),
                        Ways = Ways(linked.Where(c => Same(c.SchemaName, schema))),
                    });
                }
                // A saved connection whose company is no longer listed on the server still shows, so
                // nothing configured drops out of the list unnoticed.
                AddDeclared(server, linked.Where(c => !server.Companies.Any(k => Same(k.SchemaName, c.SchemaName))), names);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                server.DeclaredOnly = true;
                server.ReadError = CompanyDiscoveryService.UnreadableMessage(database) + ". " + SapReadQueries.Reason(ex);
                AddDeclared(server, linked, names);
            }
            response.Servers.Add(server);
        }

        // Connections without a saved database: one server per environment and host, listed from the
        // connections alone.
        foreach (var group in connections.Where(c => !placed.Contains(c))
                     .GroupBy(c => ((c.Environment ?? "").ToUpperInvariant(), NormalizeHost(c.Host))))
        {
            var first = group.First();
            var server = new UdfCompanyServer
            {
                Id = "",
                Environment = first.Environment ?? "",
                Host = first.Host ?? "",
                DeclaredOnly = true,
            };
            AddDeclared(server, group, names);
            response.Servers.Add(server);
        }

        var unread = response.Servers.Count(s => s.ReadError.Length > 0);
        var companies = response.Servers.Sum(s => s.Companies.Count);
        response.Message = response.Servers.Count == 0
            ? "Chưa có máy chủ database hay kết nối công ty nào: thêm ở Setting → Kết nối công ty SAP."
            : $"{response.Servers.Count} máy chủ, {companies} công ty."
              + (unread > 0 ? $" Không đọc được danh sách công ty của {unread} máy chủ (xem từng máy chủ); chỉ hiện các công ty đã có kết nối." : "");
        return response;
    }

    /// <summary>Companies known only from saved connections, one per schema.</summary>
    private static void AddDeclared(UdfCompanyServer server, IEnumerable<ServiceLayerConfiguration> connections,
        Dictionary<(string Host, string Schema), string> names)
    {
        foreach (var company in connections.GroupBy(c => (c.SchemaName ?? "").Trim(), StringComparer.OrdinalIgnoreCase))
        {
            server.Companies.Add(new UdfCompany
            {
                SchemaName = company.Key,
                Name = StoredName(names, company.First().Host, company.Key),
                Ways = Ways(company),
            });
        }
    }

    /// <summary>
    /// One way per saved connection: OWN writes through Service Layer with the signed-in SAP user,
    /// CLIENT through DI API with the SAP Business One open on this machine.
    /// </summary>
    private static List<UdfCompanyWay> Ways(IEnumerable<ServiceLayerConfiguration> connections) =>
    [
        .. connections.Select(c => new UdfCompanyWay
        {
            Kind = c.ConnectionMethod == "DI_API" ? "CLIENT" : "OWN",
            Text = c.ConnectionMethod == "DI_API" ? $"DI API – SAP đang mở ({c.Environment})" : $"Service Layer ({c.Environment})",
            Target = new UdfSapTargetRow
            {
                Environment = c.Environment ?? "",
                HOST = c.Host ?? "",
                Name = c.SchemaName ?? "",
                ConnectionMethod = c.ConnectionMethod ?? "",
                LoginMode = c.ConnectionMethod == "DI_API" ? c.DiApi.LoginMode ?? "" : "",
                Selected = false,
            },
        })
    ];

    /// <summary>The company name saved at sign-in, else empty.</summary>
    private static string StoredName(Dictionary<(string Host, string Schema), string> names, string? host, string schema) =>
        names.GetValueOrDefault(((host ?? "").Trim().ToLowerInvariant(), schema.Trim().ToLowerInvariant())) ?? "";

    private static bool Same(string? a, string? b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
}
