/*
 * Validates synthesizer and multi-part sound font input, and builds share links and display
 * summaries. It also decides whether a synth file may be used by a synth of a given visibility.
 * Validate trims Name and Description in place before checking lengths, so callers should store
 * the trimmed values.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using IZ.Core.Contexts;

namespace Veldetro.Core.Synths;

public static class SynthRules {
  public const int MaxParts = 4;
  public const int MaxNameLength = 128;
  /// <summary>
  /// Per-user limit constants; none of them is checked inside this class.
  /// </summary>
  public const int MaxSynthsPerUser = 50;
  public const int MaxSoundFontsPerUser = 20;
  public const long MaxFileBytesPerUser = 512L * 1024 * 1024;
  public const int GalleryPageSize = 24;
  public const string UserPackage = "Custom";

  public static void Validate(SynthInput input) {
    if (input == null) throw new ArgumentNullException(nameof(input));
    input.Name = input.Name?.Trim() ?? "";
    input.Description = input.Description?.Trim();
    if (input.Name.Length < 1 || input.Name.Length > MaxNameLength)
      throw new ArgumentException("Name must contain 1–128 characters.");
    if (input.Description?.Length > 512)
      throw new ArgumentException("Description must contain at most 512 characters.");
    if (string.IsNullOrWhiteSpace(input.SynthFileId))
      throw new ArgumentException("A synthesizer requires exactly one sound file.");
    if (!Enum.IsDefined(typeof(SynthVisibility), input.Visibility))
      throw new ArgumentException("Unknown visibility.");
  }

  /// <summary>
  /// Parts are checked in KeyLow order, so they may arrive in any order. Each range must start
  /// above the previous range's KeyHigh. Because previousHigh starts at -1, a negative KeyLow is
  /// also rejected, with the overlap message. For example, 0–59 and 60–127 pass, but 0–60 and
  /// 60–127 fail because 60 &lt;= 60.
  /// </summary>
  public static void ValidateParts(List<SoundFontZoneInput>? parts) {
    if (parts == null || parts.Count is < 1 or > MaxParts)
      throw new ArgumentException("Choose between one and four parts.");
    var previousHigh = -1;
    foreach (var part in parts.OrderBy(p => p?.KeyLow ?? 0)) {
      // A part must name a SourceFileId and must leave SampleId null; sample-based parts are
      // rejected here.
      if (part == null || string.IsNullOrWhiteSpace(part.SourceFileId) || part.SampleId != null)
        throw new ArgumentException("Each part requires one source preset.");
      if (part.KeyLow > part.KeyHigh || part.KeyHigh > 127)
        throw new ArgumentException("Part key ranges must be within 0–127 with the lower key first.");
      if (part.KeyLow <= previousHigh)
        throw new ArgumentException("Part key ranges must not overlap.");
      if (part.Transpose is < -48 or > 48)
        throw new ArgumentException("Transpose must be within −48–48 semitones.");
      previousHigh = part.KeyHigh;
    }
  }

  /// <summary>
  /// The key is placed after '#', so browsers keep it in the URL fragment and do not send it in the
  /// request. Both id and key are percent-escaped.
  /// </summary>
  public static string ShareUrl(string id, string? key) => "/synthesizers/" + Uri.EscapeDataString(id) + (string.IsNullOrEmpty(key) ? "" : "#key=" + Uri.EscapeDataString(key));

  /// <summary>
  /// Each zone is shown as "name low–high" plus a signed transpose when it is nonzero, such as
  /// "Piano 0–59 · Strings 60–127 +12". A zone without a source file falls back to the font's name.
  /// </summary>
  public static string Summary(SoundFont font) => string.Join(" · ", font.Zones.OrderBy(z => z.Order).Select(z => (z.SourceFile?.Name ?? font.Name) + " " + z.KeyLow + "–" + z.KeyHigh + (z.Transpose == 0 ? "" : " " + (z.Transpose > 0 ? "+" : "") + z.Transpose)));

  public static string Summary(IEnumerable<SoundFontZoneInput> zones, Func<string, string> sourceName) {
    string text = string.Join(" · ", zones.Select(z => sourceName(z.SourceFileId ?? z.SampleId ?? "") + " " + z.KeyLow + "–" + z.KeyHigh + (z.Transpose == 0 ? "" : " " + (z.Transpose > 0 ? "+" : "") + z.Transpose)));
    // The result is capped at MaxNameLength: a 200-character text keeps 127 characters plus "…",
    // which is 128 in total.
    return text.Length <= MaxNameLength ? text : text[..(MaxNameLength - 1)] + "…";
  }

  public static string CardSummary(InstrumentSynthesizer synth) => synth.Sections.FirstOrDefault()?.SynthFile?.Name ?? "";

  public static bool FileAllowedFor(SynthVisibility synthVisibility, InstrumentSynthFile file, string? callerId) => FileAllowedFor(synthVisibility, file, callerId, file.UserId == null && file.WebId != null);

  /// <summary>
  /// Deleted files and undefined visibilities are refused first. Catalog files (no owner) need
  /// inPublicCatalog and a WebId. Any user's Public file is allowed. Otherwise, only the caller's
  /// own files pass: a Private synth takes any of them, a Link synth needs a Link file, and a
  /// Public synth cannot use a non-public file.
  /// </summary>
  public static bool FileAllowedFor(SynthVisibility synthVisibility, InstrumentSynthFile file, string? callerId, bool inPublicCatalog) {
    if (file.DeletedAt != null || !Enum.IsDefined(typeof(SynthVisibility), synthVisibility)) return false;
    if (file.UserId == null) return inPublicCatalog && !string.IsNullOrEmpty(file.WebId);
    if (file.Visibility == SynthVisibility.Public) return true;
    if (file.UserId != callerId) return false;
    if (synthVisibility == SynthVisibility.Private) return true;
    return synthVisibility == SynthVisibility.Link && file.Visibility == SynthVisibility.Link;
  }
}
