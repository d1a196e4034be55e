namespace SAP_AddOns_WebApp.Services;

/// <summary>Fixed SAP values the stock reads pass along.</summary>
public static class SapCatalog
{
    /// <summary>
    /// Batch statuses under which a batch can be issued: only released batches; locked and
    /// not-accessible batches are refused (see IssueBatchProblem).
    /// </summary>
    public static readonly IReadOnlyList<string> TransactionableBatchStatuses = ["bdsStatus_Released"];
}
