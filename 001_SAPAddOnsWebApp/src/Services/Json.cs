using System.Text.Json;

namespace SAP_AddOns_WebApp.Services;

/// <summary>JSON text written straight to a response, in the same shape as the minimal-API results (camelCase).</summary>
public static class Json
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize(object? value) => JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options);
}
