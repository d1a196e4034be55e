namespace SAP_AddOns_WebApp.Services;

using System.Security;
using Microsoft.Data.SqlClient;
using SAP_AddOns_WebApp.Models;

/// <summary>
/// Modo de leitura para inspecao de dados mestres.
/// </summary>
public enum MasterReadFields
{
    /// <summary>
    /// Keys reads only the identifying columns, while Full reads every column.
    /// </summary>
    Keys,
    Full
}

/// <summary>
/// Modo de projecao usado ao ler documentos SAP.
/// </summary>
public enum SapDocumentFields
{
    /// <summary>
    /// Projections run from narrowest to widest: Partners, then Compact, then Full.
    /// </summary>
    Partners,
    Compact,
    Full
}

/// <summary>
/// Origem do documento lido do SAP.
/// </summary>
public enum SapReadSource
{
    Database,
    ServiceLayer,
    DiApi
}

/// <summary>
/// Tipos funcionais usados para converter colunas Excel/SAP.
/// </summary>
public enum MasterKind
{
    /// <summary>
    /// Enum and Lookup convert through value lists. IntegerLookup does the same for numeric codes.
    /// </summary>
    Text,
    Number,
    Integer,
    Date,
    YesNo,
    Enum,
    Lookup,
    IntegerLookup
}
