/*
 * Turns enum value names into spaced titles for display.
 */
using System;
using System.Text;

namespace IZ.Core.Utils;

public static class EnumTitles
{
    /// <summary>An enum value's name as words: "HipHop" becomes "Hip Hop".</summary>
    public static string ToProperTitle(this Enum value)
    {
        string name = value.ToString();
        StringBuilder title = new(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == '_') { title.Append(' '); continue; }
            // A space goes before a capital that follows a lower-case letter, or before the last
            // capital of a run when lower case follows: "URLPath" gives "URL Path". The underscore
            // check keeps "A_B" from getting two spaces.
            if (i > 0 && char.IsUpper(c) && name[i - 1] != '_' && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                title.Append(' ');
            title.Append(c);
        }
        return title.ToString();
    }
}
