using System.Collections.Generic;
using IZ.Core.Contexts;

namespace Veldetro.Core.Synths;

/// <summary>Which catalogue files may be listed publicly: a file that plays on the web as it does in the app.</summary>
public static class SynthAdmission {
  public static string ParityJsonResourcePath => System.IO.Path.Combine("synths", "parity.json");

  /// <summary>The recorded parity of each catalogue file, by file id; empty when none is recorded.</summary>
  public static IReadOnlyDictionary<string, SynthParity> Load(IZContext context) {
    string? json = context.App.Storage.Assets.GetResourceText(ParityJsonResourcePath);
    return json == null ? new Dictionary<string, SynthParity>() : context.DeserializeObject<Dictionary<string, SynthParity>>(json);
  }

  /// <summary>A catalogue file that is not deleted, has a web form, and whose web form matches.</summary>
  public static bool Admits(InstrumentSynthFile file, IReadOnlyDictionary<string, SynthParity> parity) =>
    file.UserId == null && file.DeletedAt == null && !string.IsNullOrEmpty(file.WebId) &&
    parity.TryGetValue(file.Id, out SynthParity heard) && heard == SynthParity.Matches;
}
