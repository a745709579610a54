/*
 * Turns a license into the LicenseGrant flags it carries, which IAmLicensed.Grants reports.
 * Private, Unknown, Public, Reserved and Custom match no case and get None.
 */
namespace Veldetro.Core.Songs;

public static class LicenseGrants
{
    /// <summary>
    /// These are the three permissions of an unrestricted license. For example, CcBySa adds
    /// AttributionRequired and ShareAlike to give 1|2|4|8|16 = 31. The NC and ND cases list their
    /// flags one by one so they can leave out CommercialUse or DerivativeWork.
    /// </summary>
    private const LicenseGrant Free = LicenseGrant.DerivativeWork | LicenseGrant.Redistribute | LicenseGrant.CommercialUse;

    /// <summary>The grants of a license; terms that are not known grant nothing beyond playing.</summary>
    public static LicenseGrant Of(License license) => license switch
    {
        License.CcByNcNd => LicenseGrant.Redistribute | LicenseGrant.AttributionRequired,
        License.CcByNd => LicenseGrant.Redistribute | LicenseGrant.CommercialUse | LicenseGrant.AttributionRequired,
        License.CcByNc => LicenseGrant.DerivativeWork | LicenseGrant.Redistribute | LicenseGrant.AttributionRequired,
        License.CcByNcSa => LicenseGrant.DerivativeWork | LicenseGrant.Redistribute | LicenseGrant.AttributionRequired | LicenseGrant.ShareAlike,
        License.CcBySa => Free | LicenseGrant.AttributionRequired | LicenseGrant.ShareAlike,
        License.CcBy => Free | LicenseGrant.AttributionRequired,
        License.Gpl => Free | LicenseGrant.AttributionRequired | LicenseGrant.ShareAlike,
        License.Mit => Free | LicenseGrant.AttributionRequired,
        License.Cc0 or License.PublicDomain or License.Exercise => Free,
        _ => LicenseGrant.None,
    };
}
