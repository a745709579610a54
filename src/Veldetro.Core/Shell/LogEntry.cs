using System;
using IZ.Core.Data;

namespace Veldetro.Core.Shell;

/// <summary>One stored entry of a log file a device submitted.</summary>
public class LogEntry : ModelId
{
    public string UserId { get; set; } = "";

    public string ClientId { get; set; } = "";

    public string FileName { get; set; } = "";

    /// <summary>The line of the file where the entry starts, from 1.</summary>
    public int LineNumber { get; set; }

    public DateTimeOffset? Time { get; set; }

    /// <summary>The three-letter level (INF, WRN, ERR, ...), when the line has one.</summary>
    public string? Level { get; set; }

    public string Message { get; set; } = "";
}
