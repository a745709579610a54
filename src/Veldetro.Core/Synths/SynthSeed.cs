/*
 * Seeds and serves the built-in synthesizers. Each entry in the bundled files.json becomes a
 * one-section stub through SynthStub.FromSynthFile. The stub list loads lazily on first read of
 * All and requires Context to be set first. During seeding, Exec runs the base seed, then copies
 * PublicOrder values from public-catalog.json onto saved models, then promotes admitted unowned
 * synths that still have PublicOrder 0. SavePublicSynths writes that catalog file, plus a
 * pretty-printed backup, from the current public synths.
 */
using IZ.Core.Api;
using IZ.Core.Contexts;
using IZ.Core.Data.Seeds;
using IZ.Core.Json;
using Veldetro.Core.Songs;
using IZ.Core.Data;
using IZ.Core.Utils;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Veldetro.Core.Synths;

public class SynthSeed : DataSeed<InstrumentSynthesizer, SynthStub>, IDefineSynths {
  public const string DefaultSoundFont = "GeneralUserGS";
  public const string DefaultDrumKit = "GeneralUserGS-128-000-Standard";
  public const string WebDrumFont = "FluidR3_GM";
  public static readonly Dictionary<InstrumentCategory, string> DefaultWebIds =
    new() { [InstrumentCategory.Piano] = "0000_Chaos_sf2_file" };
  public static Dictionary<InstrumentCategory, string> DefaultsForInstruments =>
    new() {
      [InstrumentCategory.Piano] = "GeneralUserGS-000-000-Stereo_Grand",
      [InstrumentCategory.Percussion] = "GeneralUserGS-000-115-Wood_Block",
    };
  public override bool StubOnClient => true;

  List<SynthStub>? _synths;
  /// <summary>
  /// Cached after the first call. Because a failed Load returns an empty list, a load failure stays
  /// cached as "no synths" for this instance.
  /// </summary>
  public List<SynthStub> All => _synths ??= Load();
  public List<InstrumentSynthFile> AllFiles =>
    All.SelectMany(s => s.Data.Sections).Select(s => s.SynthFile).ToList();

  protected override IZQueryable<InstrumentSynthesizer> FetchQuery() {
    return base.FetchQuery().Fetch(s => s.Sections).ThenFetch(s => s.SynthFile);
  }

  public const string SynthFilesJsonFn = "files.json";
  public const string SynthPublicCatalogJsonFn = "public-catalog.json";

  private List<SynthStub> Load() {
    if (Context == null) throw new InvalidOperationException(
      "SynthSeed was read before it was stubbed or seeded; wait for IsStubbed");
    try {
      var json = GetSynthFileData();
      var list = Context!.DeserializeObject<List<InstrumentSynthFile>>(json);
      // Ordinal sort by Id gives a stable order, which the First() fallbacks below depend on.
      list.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal));
      return list.Select(SynthStub.FromSynthFile).ToList();
    } catch (Exception ex) {
      Context.Log.Error(ex, "[SYNTH] failed to load stubs");
      return new();
    }
  }

  public static string SynthFilesJsonResourcePath => Path.Combine("synths", SynthFilesJsonFn);
  public static string SynthPublicCatalogJsonResourcePath => Path.Combine("synths", SynthPublicCatalogJsonFn);
  public static string SynthBackupJsonResourcePath => Path.Combine("synths", "public-catalog-backup.json");

  private string GetSynthFileData() {
    return Context.App.Storage.Assets.GetResourceText(SynthFilesJsonResourcePath)
           ?? throw new NullReferenceException($"File {SynthFilesJsonResourcePath} not found in resources");
  }

  public List<SynthStub> AllForInstrumentCategory(InstrumentCategory instrumentCategory) =>
    All.Where(ss => ss.Data.Sections.Any(s => s.SynthFile.InstrumentCategory == instrumentCategory)).ToList();
  /// <summary>
  /// Uses All, so a synth matches only when every one of its sections uses this file name.
  /// </summary>
  public List<SynthStub> ForSoundFont(string fileName) =>
    All.Where(s => s.Data.Sections.All(a => a.SynthFile.FileName == fileName)).ToList();
  public InstrumentSynthFile? SynthesizerFileById(string id) =>
      All.SelectMany(s => s.Data.Sections).Select(s => s.SynthFile)
        .FirstOrDefault(s => s.Id == id);

  public InstrumentSynthesizer DefaultForInstrumentCategory(InstrumentCategory instrumentCategory) =>
    DefaultForInstrumentCategory(instrumentCategory,
      DefaultsForInstruments.TryGetValue(instrumentCategory, out var id) ? id : null);

  /// <summary>
  /// The choice order is: the stub whose Id equals id, then the first stub built entirely on
  /// DefaultSoundFont, then the first stub in the category. The last step throws if the category
  /// has no synths.
  /// </summary>
  internal InstrumentSynthesizer DefaultForInstrumentCategory(InstrumentCategory instrumentCategory, string? id) {
    var synths = AllForInstrumentCategory(instrumentCategory);
    if (id != null) {
      var preferred = synths.FirstOrDefault(v => v.Data.Id == id);
      if (preferred != null) return preferred.Data;
    }
    var defaultFontSynths = synths.Where(s => s.Data.Sections.All(a => a.SynthFile.FileName == DefaultSoundFont)).ToList();
    if (defaultFontSynths.Any()) {
      if (defaultFontSynths.Count > 1)
        Log.Debug("[SYNTH] multiple Fluid options: {opts}", defaultFontSynths.SelectMany(f => f.Data.Sections.Select(s => s.SynthFile.Id)));
      return defaultFontSynths.First().Data;
    }

    return synths.First().Data;
  }

  protected override Task<List<SynthStub>> GetStubs() => Task.FromResult(All.ToList());

  protected override async Task Exec() {
    await base.Exec();
    await RestoreSynths();
    await AssumePublicSynths();
  }

  string PublicCatalogResourcePath => Path.Combine(Context.App.Storage.Assets.ResourceDirectory,
    SynthPublicCatalogJsonResourcePath);
  public static async Task<List<InstrumentSynthesizer>> SavePublicSynths(IZContext context) {
    var publicSynths = await SynthQuery.GetPublicSynths(context);
    var activeSynths = publicSynths.Where(TuneLib.SynthSeed.AdmitsPublicSynth).ToList();
    var catalogPath = Path.Combine(
    context.App.Storage.Assets.ResourceDirectory, SynthPublicCatalogJsonResourcePath);
    // The compact file is read back by RestoreSynths. The backup holds the same list,
    // pretty-printed.
    string catalogJson = ZJson.SerializeObject(activeSynths, new ZJsonSerializationOpts { ApiFormat = "Seed" });
    await ZFile.WriteAllTextAsync(catalogPath, catalogJson);

    var backupPath = Path.Combine(context.App.Storage.Assets.ResourceDirectory, SynthBackupJsonResourcePath);
    string backupJson = ZJson.SerializeObject(activeSynths,
      new ZJsonSerializationOpts { PrettyPrint = true, ApiFormat = "Seed" });
    await ZFile.WriteAllTextAsync(backupPath, backupJson);
    return activeSynths;
  }

  /// <summary>
  /// Only PublicOrder is restored, and only for models that already exist. An entry with
  /// PublicOrder 0 never overwrites a saved nonzero value. Positive and negative values are counted
  /// separately for the log line.
  /// </summary>
  private async Task RestoreSynths() {
    var json = await ZFile.ReadAllTextAsync(PublicCatalogResourcePath);
    var restore = Context.DeserializeObject<List<InstrumentSynthesizer>>(json);
    var publicOrdered = 0;
    var privateOrdered = 0;
    foreach (var r in restore) {
      if (!Models.TryGetValue(r.Id, out var saved)) continue;
      if (saved.PublicOrder == r.PublicOrder) continue;
      if (r.PublicOrder > 0) publicOrdered++;
      else if (r.PublicOrder < 0) privateOrdered++;
      else continue;
      saved.PublicOrder = r.PublicOrder;
    }
    if (publicOrdered > 0 || privateOrdered > 0) Log.Information("[SYNTH] seeded {cnt} public & {priv} private synths", publicOrdered, privateOrdered);
    // Saves only if the loop changed something.
    await Context.Data.SaveIfNeededAsync();
  }

  async Task AssumePublicSynths() {
    var synths = await DataModelLoader.LoadDataModelsAsync(FetchQuery().Filter(s => s.UserId == null));
    PromoteAdmittedSynths(synths);
    await Context.Data.SaveAsync();
  }

  /// <summary>
  /// Only a zero PublicOrder is raised to 1. A restored positive or negative order is left alone,
  /// so RestoreSynths must run before this.
  /// </summary>
  internal void PromoteAdmittedSynths(IEnumerable<InstrumentSynthesizer> synths) {
    foreach (var synth in synths)
      if (AdmitsPublicSynth(synth) && synth.PublicOrder == 0) synth.PublicOrder = 1;
  }

  /// <summary>
  /// Loaded from SynthAdmission on first use. The internal setter lets callers supply their own
  /// parity table.
  /// </summary>
  internal IReadOnlyDictionary<string, SynthParity> Parity { get => _parity ??= SynthAdmission.Load(Context); set => _parity = value; }
  IReadOnlyDictionary<string, SynthParity>? _parity;
  /// <summary>
  /// A synth is admitted only if it has no owner, has at least one section, and every section's
  /// file is found among the seeded files and passes SynthAdmission.Admits.
  /// </summary>
  internal bool AdmitsPublicSynth(InstrumentSynthesizer synth) => synth.UserId == null &&
    synth.Sections.Count > 0 && synth.Sections.All(section => {
      var file = SynthesizerFileById(section.SynthFileId);
      return file != null && SynthAdmission.Admits(file, Parity);
    });
}
