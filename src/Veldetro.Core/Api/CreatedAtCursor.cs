using System;
using System.Globalization;
using System.Text;

namespace Veldetro.Core.Api;

/// <summary>Where a newest-first page ended: the last row's creation time and id, as one opaque string.</summary>
public static class CreatedAtCursor
{
    public static string Encode(DateTime createdAt, string id) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(createdAt.Ticks.ToString(CultureInfo.InvariantCulture) + ":" + id));

    /// <summary>The time and id a cursor names; throws <see cref="FormatException"/> for one that <see cref="Encode"/> did not write.</summary>
    public static (DateTime CreatedAt, string Id) Decode(string cursor)
    {
        string text = Encoding.UTF8.GetString(Convert.FromBase64String(cursor));
        int colon = text.IndexOf(':');
        if (colon <= 0 || !long.TryParse(text[..colon], NumberStyles.None, CultureInfo.InvariantCulture, out long ticks))
            throw new FormatException("Not a page cursor.");
        return (new DateTime(ticks, DateTimeKind.Utc), text[(colon + 1)..]);
    }
}
