namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// An import file refused as a whole, with one message per problem found (shown as a list under
/// the message).
/// </summary>
public sealed class UdfImportValidationException(string message, IReadOnlyList<string> errors) : Exception(message)
{
    public IReadOnlyList<string> Errors { get; } = errors;
}
