/*
 * Turns a remote-control path (the text after the link's scheme, starting "remote/") into one
 * typed command. Parse checks the prefix, splits the action name from its query at the first '?',
 * and matches the name to Actions. It then checks that action's query arguments and fills only
 * that action's properties. Any failure returns null, with a one-line reason, through Reject.
 */
using System;
using System.Linq;
using System.Web;
using Veldetro.Core.Sitemap.RemoteControlLink;

namespace Veldetro.Core.Clients;

/// <summary>
/// A link that drives the app's UI on a smoke launch: chordzy://remote/ACTION?QUERY. Actions and their query:
/// press?button=NAME | press?pitch=C4|key=hint[&amp;hold=MS], tree[?max=N&amp;doc=NAME], inspect, menu?state=open|close|toggle,
/// links, hover?target=body-link|toc-link|related-link, scroll?to=top|bottom|SECTION, page?to=next|previous,
/// sheet-music-search?q=TEXT, synth?id=ID, output?device=NAME, audio?capture=start|stop, capture-frame, login-submit.
/// </summary>
public class RemoteControlLink
{
    /// <summary>
    /// Matched without regard to case, so "Remote/press" is also accepted.
    /// </summary>
    public const string Prefix = "remote/";

    public enum Actions { Press, Tree, Inspect, Menu, Links, Hover, Scroll, Page, SheetMusicSearch, Synth, Output, Audio, CaptureFrame, LoginSubmit }

    public enum MenuStates { Toggle, Open, Close }

    /// <summary>Which key a press names: a pitch, or the key the keyboard hints next.</summary>
    public enum KeyChoices { Pitch, Hint }

    public Actions Action { get; private init; }
    public string Query { get; private init; } = "";
    public string? ButtonName { get; private init; }
    public KeyChoices KeyChoice { get; private init; }
    public string? Pitch { get; private init; }
    public int? HoldMilliseconds { get; private init; }
    /// <summary>
    /// 500 is also the default Parse uses when the tree action has no max.
    /// </summary>
    public int TreeMax { get; private init; } = 500;
    public string? TreeDoc { get; private init; }
    public MenuStates MenuState { get; private init; }
    public string? HoverTarget { get; private init; }
    public string? ScrollTo { get; private init; }
    public PageChoices PageTo { get; private init; }
    public string? SearchText { get; private init; }
    public string? SynthId { get; private init; }
    public string? OutputDevice { get; private init; }
    /// <summary>
    /// True for capture=start, false for capture=stop.
    /// </summary>
    public bool AudioStart { get; private init; }

    public static bool IsRemoteControlPath(string path) => path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The path as it may be logged: one line, at most 200 characters.</summary>
    public static string LogPath(string path)
    {
        // Control characters such as newlines become spaces, so a logged path stays on one line. A
        // 250-character path comes back as its first 200 characters followed by an ellipsis.
        var line = new string(path.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        return line.Length > 200 ? line[..200] + "…" : line;
    }

    /// <summary>Reads a remote-control path; null, with the reason, when it is not one the app takes.</summary>
    public static RemoteControlLink? Parse(string path, out string rejection)
    {
        // Left empty when the parse succeeds.
        rejection = "";
        if (!IsRemoteControlPath(path))
            return Reject("not a remote-control link", out rejection);
        var rest = path[Prefix.Length..];
        var at = rest.IndexOf('?');
        // "tree?max=9" gives the name "tree" and the query "max=9"; "inspect" gives the name
        // "inspect" and an empty query.
        var (name, query) = at < 0 ? (rest, "") : (rest[..at], rest[(at + 1)..]);
        var args = HttpUtility.ParseQueryString(query);
        // Hyphens are removed, so "sheet-music-search" matches SheetMusicSearch, and case is
        // ignored. Enum.TryParse also accepts numbers such as "3", so a name that parses as an
        // integer is turned away. The echoed name goes through LogPath.
        if (!Enum.TryParse(name.Replace("-", ""), true, out Actions action) || int.TryParse(name, out _))
            return Reject("unknown action " + LogPath(name), out rejection);
        // Returned as it is for actions that take no arguments.
        var link = new RemoteControlLink { Action = action, Query = query };
        switch (action)
        {
            // A non-empty button takes precedence, and hold is then neither read nor checked.
            case Actions.Press when args["button"] is { Length: > 0 } button:
                return new RemoteControlLink { Action = action, Query = query, ButtonName = button };
            case Actions.Press:
                int? hold = null;
                if (args["hold"] is { } holdText)
                {
                    // An hold value that is present must be an integer from 0 to 10000 inclusive.
                    // hold=250 gives 250, while hold=20000 rejects the whole press even when its
                    // pitch is valid.
                    if (!int.TryParse(holdText, out var ms) || ms < 0 || ms > 10_000)
                        return Reject("hold must be 0-10000 ms", out rejection);
                    hold = ms;
                }
                // Pitch is tried before key, and its text is not checked here.
                if (args["pitch"] is { Length: > 0 } pitch)
                    return new RemoteControlLink { Action = action, Query = query, KeyChoice = KeyChoices.Pitch, Pitch = pitch, HoldMilliseconds = hold };
                // The comparison is case-sensitive: only "hint" is accepted.
                if (args["key"] == "hint")
                    return new RemoteControlLink { Action = action, Query = query, KeyChoice = KeyChoices.Hint, HoldMilliseconds = hold };
                return Reject("press needs button, pitch or key=hint", out rejection);
            case Actions.Tree:
                var max = 500;
                // An absent max keeps 500; one that is present must be 1 to 16384.
                if (args["max"] is { } maxText && (!int.TryParse(maxText, out max) || max < 1 || max > 16384))
                    return Reject("max must be 1-16384", out rejection);
                return new RemoteControlLink { Action = action, Query = query, TreeMax = max, TreeDoc = args["doc"] };
            case Actions.Menu:
                // An absent state means toggle. Names match without regard to case, and numeric
                // states are refused for the same reason as numeric action names.
                return Enum.TryParse(args["state"] ?? "toggle", true, out MenuStates state) && !int.TryParse(args["state"], out _)
                    ? new RemoteControlLink { Action = action, Query = query, MenuState = state }
                    : Reject("state must be open, close or toggle", out rejection);
            case Actions.Hover:
                // Exact, case-sensitive match against the three targets.
                return args["target"] is "body-link" or "toc-link" or "related-link"
                    ? new RemoteControlLink { Action = action, Query = query, HoverTarget = args["target"] }
                    : Reject("target must be body-link, toc-link or related-link", out rejection);
            case Actions.Scroll:
                // Any non-empty text is taken; top, bottom and section names are not told apart
                // here.
                return args["to"] is { Length: > 0 } to
                    ? new RemoteControlLink { Action = action, Query = query, ScrollTo = to }
                    : Reject("scroll needs to", out rejection);
            case Actions.Page:
                // A missing "to" fails Enum.TryParse and is rejected.
                return Enum.TryParse(args["to"], true, out PageChoices page) && !int.TryParse(args["to"], out _)
                    ? new RemoteControlLink { Action = action, Query = query, PageTo = page }
                    : Reject("to must be next or previous", out rejection);
            case Actions.SheetMusicSearch:
                // Length is counted after the query is URL-decoded.
                return args["q"] is { Length: > 0 and <= 200 } q
                    ? new RemoteControlLink { Action = action, Query = query, SearchText = q }
                    : Reject("q must be 1-200 characters", out rejection);
            case Actions.Synth:
                return args["id"] is { Length: > 0 } id
                    ? new RemoteControlLink { Action = action, Query = query, SynthId = id }
                    : Reject("synth needs id", out rejection);
            case Actions.Output:
                return args["device"] is { Length: > 0 } device
                    ? new RemoteControlLink { Action = action, Query = query, OutputDevice = device }
                    : Reject("output needs device", out rejection);
            case Actions.Audio:
                return args["capture"] is "start" or "stop"
                    ? new RemoteControlLink { Action = action, Query = query, AudioStart = args["capture"] == "start" }
                    : Reject("capture must be start or stop", out rejection);
            // Reached by Inspect, Links, CaptureFrame and LoginSubmit; their query is kept but no
            // argument is read.
            default:
                return link;
        }
    }

    /// <summary>
    /// Sets the reason and returns null, so each failure fits in one expression.
    /// </summary>
    private static RemoteControlLink? Reject(string why, out string rejection)
    {
        rejection = why;
        return null;
    }
}
