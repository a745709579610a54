/*
 * Describes the provenance and license of one sound font file, and checks that each entry has the
 * fields its license and status demand. ValidateCatalog runs every entry's own checks, flags
 * duplicate file names, and requires each file name in the catalog to have a Cataloged or Legacy
 * entry. Errors are returned as strings prefixed by file name rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IZ.Core.Data;
using Veldetro.Core.Songs;

namespace Veldetro.Core.Synths;

public sealed class SynthSource : TransientObject {
  public string FileName { get; set; } = "";
  public string Title { get; set; } = "";
  public string? Author { get; set; }
  public string? SourceUrl { get; set; }
  public Songs.License License { get; set; }
  public string? LicenseUrl { get; set; }
  public string? Attribution { get; set; }
  public string Sha256 { get; set; } = "";
  public SynthSourceStatus Status { get; set; }
  public DateTime? DownloadedAt { get; set; }
  public string? DerivedFrom { get; set; }
  public string? Transformation { get; set; }

  public List<string> Validate() {
    var errors = new List<string>();
    // Rejects empty names, names with path separators, and "." or "..", so FileName cannot point
    // outside a single directory level.
    if (string.IsNullOrWhiteSpace(FileName) || FileName.IndexOfAny(new[] { '/', '\\' }) >= 0 || FileName is "." or "..")
      errors.Add("fileName must be a simple nonempty name");
    // Idea entries are checked only for a valid file name.
    if (Status == SynthSourceStatus.Idea) return errors;
    // These licenses count as clean and must cite both where the file came from and where the
    // license text is.
    var clean = License is Songs.License.Cc0 or Songs.License.CcBy or Songs.License.CcBySa or Songs.License.Mit or Songs.License.PublicDomain;
    if (clean && (string.IsNullOrWhiteSpace(SourceUrl) || string.IsNullOrWhiteSpace(LicenseUrl)))
      errors.Add("a clean license needs sourceUrl and licenseUrl");
    if ((LicenseGrants.Of(License) & LicenseGrant.AttributionRequired) != 0 && string.IsNullOrWhiteSpace(Attribution))
      errors.Add("the license requires attribution");
    if (License == Songs.License.Custom && string.IsNullOrWhiteSpace(LicenseUrl))
      errors.Add("a custom license needs licenseUrl");
    // An Unknown license passes only as Legacy, or with both DerivedFrom and Transformation filled
    // in.
    if (License == Songs.License.Unknown && Status != SynthSourceStatus.Legacy &&
        (string.IsNullOrWhiteSpace(DerivedFrom) || string.IsNullOrWhiteSpace(Transformation)))
      errors.Add("unknown terms require legacy status or a recorded derivative argument");
    // A Cataloged entry must use a clean, Custom or Unknown license; any other license is refused.
    if (Status == SynthSourceStatus.Cataloged && !clean && License is not Songs.License.Custom and not Songs.License.Unknown)
      errors.Add("the license is outside catalog admission policy");
    if (Status is not SynthSourceStatus.Cataloged and not SynthSourceStatus.Legacy)
      errors.Add("unrecognized source status");
    return errors;
  }

  public static List<string> ValidateCatalog(IEnumerable<InstrumentSynthFile> catalog, IReadOnlyList<SynthSource> sources) {
    var errors = sources.SelectMany(source => source.Validate().Select(error => source.FileName + ": " + error)).ToList();
    foreach (var duplicate in sources.GroupBy(s => s.FileName, StringComparer.Ordinal).Where(g => g.Count() > 1))
      errors.Add(duplicate.Key + ": duplicate source entry");
    // An entry admits its file only when its status is Cataloged or Legacy. Among duplicates, one
    // such entry is enough to admit the file.
    var admitted = new HashSet<string>(sources.Where(s => s.Status is SynthSourceStatus.Cataloged or SynthSourceStatus.Legacy).Select(s => s.FileName), StringComparer.Ordinal);
    foreach (var fileName in catalog.Select(f => f.FileName).Distinct(StringComparer.Ordinal))
      if (!admitted.Contains(fileName)) errors.Add(fileName + ": cataloged file has no admitted source entry");
    return errors;
  }
}
