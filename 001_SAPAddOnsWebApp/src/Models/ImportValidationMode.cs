namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// How far an import file is checked before it may be imported. Full reads and checks the file and
/// also compares it with the target SAP company (which fields already exist there).
/// </summary>
public enum ImportValidationMode
{
    Full
}
