using System.Globalization;
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    /// <summary>Local currency and amount decimals of the company. The saved settings are used when they
    /// name a local currency; otherwise the company's admin info is read. Decimals outside 0–6 count as
    /// unknown, and a failed read gives an empty currency.</summary>
    private static async Task<(string Currency, int? Decimals)> ReadLocalCurrencyAsync(
        Dictionary<string, object?>? settings,
        UdfSapService.UdfSapCompanySession session,
        CancellationToken cancellationToken)
    {
        // Missing keys, null values and a null settings map all yield an empty string.
        string Setting(string column) => settings is null
            ? ""
            : Convert.ToString(settings.GetValueOrDefault(column), CultureInfo.InvariantCulture)?.Trim() ?? "";

        // A saved local currency wins even when AmountDecimals is missing or invalid, in which
        // case decimals come back null instead of falling through to the ERP read.
        if (Setting("LocalCurrency").Length > 0)
            return (Setting("LocalCurrency"),
                int.TryParse(Setting("AmountDecimals"), out var decimals) && decimals >= 0 && decimals <= 6 ? decimals : default(int?));

        try
        {
            var result = await session.SendRequestAsync("CompanyService_GetAdminInfo", HttpMethod.Post, "", cancellationToken);
            if (!result.Success)
                return ("", null);

            // A non-JSON success body throws here and is caught below.
            using var document = JsonDocument.Parse(result.ResponseBody);
            return (Text(document.RootElement, "LocalCurrency"),
                int.TryParse(Text(document.RootElement, "TotalsAccuracy"), out var accuracy) && accuracy >= 0 && accuracy <= 6 ? accuracy : default(int?));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any parse or transport failure lands here, so callers get an empty currency rather
            // than an exception; cancellation is excluded by the filter and still propagates.
            return ("", null);
        }
    }
}
