/*
 * Adds to the partial service a nested immutable record holding eight positional values.
 */
using System;
using System.Collections.Generic;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class PaymentReferenceService
{
    /// <summary>
    /// Record value equality compares all eight fields, so markers match only when every value
    /// matches.
    /// </summary>
    internal sealed record Marker(string DocumentType, string CompanyKey, bool IsResult, string Environment, string Host, string Company, bool IsDraft, string DownloadedAt);
}
