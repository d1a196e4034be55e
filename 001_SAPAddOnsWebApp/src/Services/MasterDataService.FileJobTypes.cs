/*
 * Defines holder types for master-data work: parsed files and sheets collect paths, labels, rows,
 * skipped items and errors, while a write job carries a plan with its rows, plus status, timing
 * and a lock object, and Outcome holds a per-item result.
 */
using System.Collections.Generic;
using System.Linq;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    public sealed partial record Download
    {
        /// <summary>
        /// Each property starts from the same-named positional parameter and can still be replaced
        /// through init or a with expression.
        /// </summary>
        public byte[] Content { get; init; } = Content;
        public string Name { get; init; } = Name;
        public string PreviewId { get; init; } = PreviewId;
    }

    internal sealed class ParsedSheet
    {
        public ParsedSheet(MasterSheet sheet, string name)
        {
            Sheet = sheet;
            Name = name;
            Paths = new List<string>();
            // The ordinal comparer makes label lookups case-sensitive and culture-independent.
            Labels = new Dictionary<string, string>(StringComparer.Ordinal);
            Rows = new List<(int Row, Dictionary<string, object> Values)>();
            Added = new List<string>();
        }

        public MasterSheet Sheet { get; }
        public string Name { get; }
        public List<string> Paths { get; }
        public Dictionary<string, string> Labels { get; }
        public List<(int Row, Dictionary<string, object> Values)> Rows { get; }
        public List<string> Added { get; }
    }

    internal sealed class ParsedFile
    {
        public FileInfo Info { get; set; }
        /// <summary>
        /// Recomputed on every read, this returns the first sheet marked main, or null when none is
        /// marked.
        /// </summary>
        public ParsedSheet? Main => Sheets.FirstOrDefault(s => s.Sheet.IsMain);
        public List<ParsedSheet> Sheets { get; } = new List<ParsedSheet>();
        public List<string> Skipped { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
    }

    private sealed class WriteJob
    {
        public required Plan Plan { get; init; }
        public required List<(PlanItem Plan, MasterJobRow Row)> Rows { get; init; }
        public bool StopRequested { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// It is created once per job, so it can serve as that job's own lock target.
        /// </summary>
        public object Gate { get; } = new object();
        public string Status { get; set; } = "RUNNING";
        public string Message { get; set; } = "Đang kết nối SAP...";
        public string CompleteNote { get; set; } = "";
        /// <summary>
        /// Taken in UTC when the job object is created, while FinishedAt stays null until it is
        /// set.
        /// </summary>
        public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    }

    private sealed record Outcome(string? Status, string? Code, string? Message, string? Detail);
}
