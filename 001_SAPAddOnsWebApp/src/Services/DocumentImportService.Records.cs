/*
 * Defines the records the import service uses for payment settings, tax groups with dated rates,
 * and validation problems found in a means field.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using SAP_AddOns_WebApp.Models;
using Microsoft.AspNetCore.StaticFiles;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    private sealed record PaymentSettings(
        Dictionary<string, object?> Settings,
        List<Dictionary<string, object?>> Periods,
        Dictionary<string, object?> FlowDefaults,
        Dictionary<string, TaxGroup> TaxGroups,
        string Note);

    internal sealed record TaxGroup(
        string Code,
        string Name,
        string Category,
        bool Active,
        string Account,
        double? GroupRate,
        List<(DateTime Date, double Rate)> Rates)
    {
        /// <summary>
        /// With dated rates, returns the latest rate on or before the date's day, else null; e.g.
        /// rates from 1 Jan (0.1) and 1 Jul (0.2) give 0.1 on 5 Mar. With no dated rates, returns
        /// GroupRate.
        /// </summary>
        public double? RateOn(DateTime date) => Rates.Count > 0
            ? Rates.Where(r => r.Date <= date.Date).OrderByDescending(r => r.Date).Select(r => (double?)r.Rate).FirstOrDefault()
            : GroupRate;
    }

    /// <summary>
    /// Severity is "error" unless a caller passes another value.
    /// </summary>
    internal readonly record struct MeansProblem(string Field, string Message, string Severity = "error");
}
