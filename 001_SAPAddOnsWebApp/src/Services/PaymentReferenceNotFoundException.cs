namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// The open items a payment file was asked for are no longer open in SAP. It is an argument error,
/// so callers that only know ArgumentException still answer it as a bad request.
/// </summary>
public sealed class PaymentReferenceNotFoundException(string message) : ArgumentException(message);
