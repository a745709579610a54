using System.Collections.Generic;
using System.Linq;

namespace Veldetro.Core.Shell;

public static class LogFileEntries
{
    /// <summary>The entries as rows of one user's copy of one device's file.</summary>
    public static IEnumerable<LogEntry> ToLogEntries(this IEnumerable<LogFileEntry> entries, string fileName, string clientId, string userId) =>
        entries.Select(e => new LogEntry
        {
            UserId = userId, ClientId = clientId, FileName = fileName,
            LineNumber = e.LineNumber, Time = e.Time, Level = e.Level, Message = e.Message,
        });
}
