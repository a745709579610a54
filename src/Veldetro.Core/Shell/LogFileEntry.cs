using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using IZ.Core.Contexts;

namespace Veldetro.Core.Shell;

/// <summary>One entry of a client's log file, as its logger wrote it:
/// "2026-01-31 12:00:00.000 +00:00 [INF] message", followed by any lines it continues on (an exception).</summary>
public class LogFileEntry
{
    private static readonly Regex Header = new(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d+)?(?: [+-]\d{2}:\d{2})?) \[(\w{3})\] ?(.*)$");

    public int LineNumber { get; set; }

    public DateTimeOffset? Time { get; set; }

    public string? Level { get; set; }

    public string Message { get; set; } = "";

    /// <summary>The entries of a whole file; lines before the first entry become entries of their own.</summary>
    public static List<LogFileEntry> LoadFromFileContents(IZContext context, string text)
    {
        List<LogFileEntry> entries = new();
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            Match match = Header.Match(line);
            if (match.Success)
                entries.Add(new LogFileEntry
                {
                    LineNumber = i + 1,
                    Time = DateTimeOffset.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset time) ? time : null,
                    Level = match.Groups[2].Value,
                    Message = match.Groups[3].Value,
                });
            else if (line.Trim().Length == 0) continue;
            else if (entries.Count > 0) entries[^1].Message += "\n" + line;
            else entries.Add(new LogFileEntry { LineNumber = i + 1, Message = line });
        }
        context.Log.Debug("[LOG] {lines} lines, {entries} entries", lines.Length, entries.Count);
        return entries;
    }
}
