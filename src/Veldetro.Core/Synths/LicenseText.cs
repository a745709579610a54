/*
 * Turns a licensed work's grant flags and license into plain-language display lines. Describe
 * reads the grants once, collects what the work permits and what it requires, and pairs those
 * lines with the display name from Name and an optional credit line.
 */
using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs;

namespace Veldetro.Core.Synths
{
    // "What you may do" / "What you must do" with no legalese: the plain-language lines
    // shown for a licensed work, plus its credit line when one is recorded.
    public static class LicenseText
    {
        public static LicenseDescription Describe(IAmLicensed licensed)
        {
            LicenseGrant grant = licensed.Grants();

            // Permissions always follow the order remix, share, sell. For example, DerivativeWork
            // plus Redistribute gives "You may: play, remix, share". With no such flag set, the
            // line falls back to "play it here".
            List<string> may = [];
            if ((grant & LicenseGrant.DerivativeWork) != 0) may.Add("remix");
            if ((grant & LicenseGrant.Redistribute) != 0) may.Add("share");
            if ((grant & LicenseGrant.CommercialUse) != 0) may.Add("sell");

            // When no obligation flag is set, the must line is null rather than an empty "You
            // must:".
            List<string> mustGive = [];
            if ((grant & LicenseGrant.AttributionRequired) != 0) mustGive.Add("credit the author");
            if ((grant & LicenseGrant.ShareAlike) != 0) mustGive.Add("share alike");

            // The credit line is null for a null, empty or whitespace-only AttributionLine.
            // Otherwise the text is trimmed, so "  Jo  " becomes "Credit: Jo".
            return new(
                Name(licensed.License),
                may.Count == 0 ? "You may: play it here" : "You may: play, " + string.Join(", ", may),
                mustGive.Count == 0 ? null : "You must: " + string.Join(", ", mustGive),
                string.IsNullOrWhiteSpace(licensed.AttributionLine) ? null : "Credit: " + licensed.AttributionLine.Trim());
        }

        // The name a musician is shown instead of the enum's programmer spelling.
        public static string Name(License license) => license switch
        {
            License.Private => "Private",
            License.Unknown => "License unknown",
            License.Public => "Public",
            License.Reserved => "All rights reserved",
            License.Custom => "Custom license",
            License.CcByNcNd => "Creative Commons Attribution-NonCommercial-NoDerivatives (CC BY-NC-ND)",
            License.CcByNd => "Creative Commons Attribution-NoDerivatives (CC BY-ND)",
            License.CcByNc => "Creative Commons Attribution-NonCommercial (CC BY-NC)",
            License.CcByNcSa => "Creative Commons Attribution-NonCommercial-ShareAlike (CC BY-NC-SA)",
            License.CcBySa => "Creative Commons Attribution-ShareAlike (CC BY-SA)",
            License.CcBy => "Creative Commons Attribution (CC BY)",
            License.Gpl => "GNU General Public License (GPL)",
            License.Mit => "MIT License",
            License.Cc0 => "Creative Commons Zero (CC0)",
            License.PublicDomain => "Public domain",
            License.Exercise => "Public domain (exercise)",
            _ => "License unknown",
        };
    }
}
