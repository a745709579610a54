using System.Text.Json;
using IZ.Core.Auth;
using IZ.Core.Contexts;

namespace Veldetro.Core.WebPages;

/// <summary>A PDF a page section offers, and the rules of getting it.</summary>
public class PdfOffer
{
    public string ActionId { get; set; } = "";
    public string SectionId { get; set; } = "";
    public int CoinCost { get; set; }

    public static bool IsPdf(WebPageActionType type) => type is WebPageActionType.DownloadSheetMusicPdf or WebPageActionType.DownloadReferencePdf;

    public static PdfOffer From(WebPageAction action, string sectionId) => new() { ActionId = action.Id, SectionId = sectionId, CoinCost = action.CoinCost };

    /// <summary>The app path back to the section ("help#pdfs"); null without a page.</summary>
    public static string? ReturnPath(string pageId, string? sectionId)
    {
        if (string.IsNullOrEmpty(pageId)) return null;
        var hash = sectionId?.IndexOf('#') is >= 0 and var at ? sectionId[(at + 1)..] : sectionId;
        return "/" + pageId + (string.IsNullOrEmpty(hash) ? "" : "#" + hash);
    }

    /// <summary>Coins are spent from a confirmed account; a free PDF needs an email address on the account.</summary>
    public static bool RequiresVerifiedEmail(ZUserRole role, int coinCost) =>
        coinCost > 0 ? role < ZUserRole.Lvl30_Registered : role < ZUserRole.Unconfirmed;

    public static bool IsEmailVerificationRefusal(IZContext context, string body) => Refusal(body) == "email_unverified";

    public static bool IsInsufficientCoinsRefusal(IZContext context, string body) => Refusal(body) == "insufficient_coins";

    public static string InsufficientCoinsMessage(int coinCost) => $"This PDF costs {coinCost} coins, more than you have.";

    /// <summary>The "error" of a refusal's JSON body, or null.</summary>
    private static string? Refusal(string body)
    {
        try
        {
            using var json = JsonDocument.Parse(body ?? "");
            return json.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
