namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// A UDO / UDT import request that cannot be served, with the HTTP status the endpoint answers it
/// with (the message goes back to the user as is).
/// </summary>
public sealed class UdoImportException(string message, int statusCode = StatusCodes.Status400BadRequest) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
